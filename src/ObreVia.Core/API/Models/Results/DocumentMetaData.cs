/*
 * Round-trips document metadata through Newtonsoft JSON; each new instance starts with
 * cryptoVersion "v3" and the current UTC ticks as uploadVersion.
 */
using Newtonsoft.Json;
using System;

namespace ObreVia.Core.API.Models.Results;

internal class DocumentMetaData
{
    public string cryptoVersion { get; set; } = "v3";
    public long uploadVersion { get; set; } = DateTime.UtcNow.Ticks;
    public string? anonymousContentSecurity { get; set; }
    public string? anonymousKeyX { get; set; }
    public string? anonymousKeyY { get; set; }

    
    public string ToJson()
    {
        return JsonConvert.SerializeObject(this);
    }
    /// <summary>
    /// Null or empty input yields null; malformed JSON lets Newtonsoft's exception propagate.
    /// </summary>
    public static DocumentMetaData? FromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        return JsonConvert.DeserializeObject<DocumentMetaData>(json);
        
    }
}
