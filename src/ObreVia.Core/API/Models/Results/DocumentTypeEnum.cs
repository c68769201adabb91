/*
 * Marks an entry as a folder or a file; System.Text.Json writes the member names "folder" and
 * "file".
 */
using System.Text.Json.Serialization;
using ObreVia.Core.API.Cryptography;
using ObreVia.Core.API.Cryptography.Models;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.DocumentTasks;
using Microsoft.Extensions.Primitives;

namespace ObreVia.Core.API.Models.Results
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DocumentTypeEnum
    {
        folder,
        file
    }
}
