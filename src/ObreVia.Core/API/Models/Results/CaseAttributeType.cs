/*
 * Enums for case attribute value kinds and the level an attribute applies at; System.Text.Json
 * reads and writes them by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace ObreVia.Core.API.Models.Results
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum CaseAttributeType
    {
        Text,
        Date,
        User,
        Number,
        Selection,
        FileFormat,
        CaseName,
        AgencyName
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum CaseAttributeLevel
    {
        CaseLevel,
        ContentLevel
    }
}
