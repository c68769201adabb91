using System;

namespace ObreVia.Core.API.Models.Results;
/// <summary>
/// Class model used to parse the response from the document user roles request
/// </summary>
/// <param name="Id">Document User Role identifier</param>
/// <param name="Name">Document User Role name</param>
/// <param name="CanView">Document User Role can view permission</param>
/// <param name="CanDownload">Document User Role can download permission</param>
/// <param name="CanUploadToFolder">Document User Role can upload to folder permission</param>
/// <param name="CanShare">Document User Role can share permission</param>
/// <param name="CanEnableSubmissions">Document User Role can enable submissions permission</param>
/// <param name="CanUpdateAttributes">Document User Role can update attributes permission</param>
/// <param name="CanRename">Document User Role can rename permission</param>
/// <param name="CanManage">Document User Role can manage permission</param>
/// <param name="CanMove">Document User Role can move permission</param>
/// <param name="CanDelete">Document User Role can delete permission</param>
/// <param name="CanRestore">Document User Role can restore permission</param>
public record ImmutableDocumentUserRole(Guid Id, string Name, bool CanView, bool CanDownload, bool CanUploadToFolder, bool CanShare, bool CanEnableSubmissions, bool CanUpdateAttributes, bool CanRename, bool CanManage, bool CanMove, bool CanDelete, bool CanRestore);
