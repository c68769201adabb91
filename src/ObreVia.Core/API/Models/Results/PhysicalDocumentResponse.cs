/*
 * Public-field models for a physical document response: an id with count and chunk-size values.
 */
using System;

namespace ObreVia.Core.API.Models.Results;

internal class PhysicalDocumentResponse
{
    public PhysicalDocument physicalDocument;
}
public class PhysicalDocument
{
    public Guid id;
    public int count;
    public int chunkSize;
    public int fileChunkSize;
}
