/*
 * Models document records: DocumentUpload carries the fields sent for a new document, and
 * DocumentDownload extends it with id, ownership and viewed/downloaded user lists. Its collections
 * start empty rather than null. FixDates rewrites the two timestamps in place.
 */
using System;
using System.Collections.Generic;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Utils;
namespace ObreVia.Core.API.Models.Results;
public class DocumentUpload : IDocumentUpload
{
    public Guid Tenant { get; set; }
    public Virtual_ID Folder { get; set; }
    public Guid? PhysicalDocument { get; set; }
    public DocumentTypeEnum Type { get; set; }
    public long? Size { get; set; }
    public string? Name { get; set; }
    public string? MimeType { get; set; }
    public DateTime? UploadDate { get; set; }
    public string? Metadata { get; set; }
    public CaseAttributeValue[] CaseAttributeValues { get; set; } = Array.Empty<CaseAttributeValue>();
    public SharedPermissionsViewModel[] SharedPermissions { get; set; } = Array.Empty<SharedPermissionsViewModel>();
}
public class DocumentDownload : DocumentUpload, IDocumentDownload
{
    public Virtual_ID Id { get; set; }
    public DateTime LastTouch { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsCaseFolder { get; set; }
    public Guid Owner { get; set; }
    public List<Guid> ViewedByUsers { get; set; } = [];
    public List<Guid> DownloadedByUsers { get; set; } = [];
    

    /// <summary>
    /// Truncates LastTouch, and UploadDate when it is set, to whole microseconds and marks both as
    /// UTC; SpecifyKind relabels the kind without shifting the clock value.
    /// </summary>
    internal void FixDates()
    {
        // Integer division drops the last tick digit, so 638000000000000017 ticks becomes
        // 638000000000000010; ten 100-nanosecond ticks make one microsecond.
        LastTouch = DateTime.SpecifyKind((new DateTime(LastTouch.Ticks / 10 * 10)), DateTimeKind.Utc);
        if (UploadDate.HasValue)
            UploadDate = DateTime.SpecifyKind((new DateTime(UploadDate.Value.Ticks / 10 * 10)), DateTimeKind.Utc);
    }
}
public class SharedPermissionsViewModel
{
    public string Id { get; set; }
    public Guid UserGroup { get; set; }
    public Guid DocumentUserRole { get; set; }

}
