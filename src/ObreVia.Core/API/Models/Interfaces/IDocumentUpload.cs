/*
 * Properties of a document or folder to create; Folder is a Virtual_ID, so it may name a virtual
 * folder, while PhysicalDocument, Size and UploadDate may be null.
 */
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;
using System;

namespace ObreVia.Core.API.Models.Interfaces
{
    public interface IDocumentUpload
    {
        Guid Tenant { get; set; }
        Virtual_ID Folder { get; set; }
        Guid? PhysicalDocument { get; set; }
        DocumentTypeEnum Type { get; set; }
        long? Size { get; set; }
        string Name { get; set; }
        string MimeType { get; set; }
        DateTime? UploadDate { get; set; }
        string Metadata { get; set; }
        CaseAttributeValue[] CaseAttributeValues { get; set; }
        SharedPermissionsViewModel[] SharedPermissions { get; set; }
    }
}
