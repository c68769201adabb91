using ObreVia.Core.API.Models.Interfaces;
using System;
namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to parse the response from the document request
/// </summary>
internal class DocumentsResponse<T> where T : ObreVia.Core.API.Models.Interfaces.IDocumentDownload
{
    /// <summary>
    /// Documents collection
    /// </summary>
    public T[] Documents { get; set; } = Array.Empty<T>();
}
/// <summary>
/// Single-document form of DocumentsResponse. Document has no initializer, so it stays unset when
/// the payload omits it.
/// </summary>
internal class DocumentResponse<T> where T : ObreVia.Core.API.Models.Interfaces.IDocumentDownload
{
    /// <summary>
    /// Document
    /// </summary>
    public T Document { get; set; }
}
