/*
 * Extends the upload contract with what a stored document carries: an id that may be virtual,
 * last-touch time, folder flags, owner and the users who viewed or downloaded it.
 */
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;
using System;
using System.Collections.Generic;

namespace ObreVia.Core.API.Models.Interfaces
{
    public interface IDocumentDownload : IDocumentUpload
    {
        Virtual_ID Id { get; set; }
        DateTime LastTouch { get; set; }
        bool IsVirtual { get; set; }
        bool IsCaseFolder { get; set; }
        Guid Owner { get; set; }
        List<Guid> ViewedByUsers { get; set; }
        List<Guid> DownloadedByUsers { get; set; }
    }
}
