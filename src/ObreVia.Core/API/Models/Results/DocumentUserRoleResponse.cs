using System;
namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to parse the response from the document user roles request
/// </summary>
internal class DocumentUserRoleResponse
{
    /// <summary>
    /// DocumentUserRoles collection
    /// </summary>
    public ImmutableDocumentUserRole[] DocumentUserRoles { get; set; } = [];
}

/// <summary>
/// Class model used to represent the Document User Role entity
/// </summary>
internal class DocumentUserRole
{
    /// <summary>
    /// Document User Role identifier
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Document User Role name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Document User Role can view permission
    /// </summary>
    public bool CanView { get; set; }

    /// <summary>
    /// Document User Role can download permission
    /// </summary>
    public bool CanDownload { get; set; }

    /// <summary>
    /// Document User Role can upload to folder permission
    /// </summary>
    public bool CanUploadToFolder { get; set; }

    /// <summary>
    /// Document User Role can share permission
    /// </summary>
    public bool CanShare { get; set; }

    /// <summary>
    /// Document User Role can enable submissions permission
    /// </summary>
    public bool CanEnableSubmissions { get; set; }

    /// <summary>
    /// Document User Role can update attributes permission
    /// </summary>
    public bool CanUpdateAttributes { get; set; }

    /// <summary>
    /// Document User Role can rename permission
    /// </summary>
    public bool CanRename { get; set; }

    /// <summary>
    /// Document User Role can manage permission
    /// </summary>
    public bool CanManage { get; set; }

    /// <summary>
    /// Document User Role can move permission
    /// </summary>
    public bool CanMove { get; set; }

    /// <summary>
    /// Document User Role can delete permission
    /// </summary>
    public bool CanDelete { get; set; }

    /// <summary>
    /// Document User Role can restore permission
    /// </summary>
    public bool CanRestore { get; set; }

    /// <summary>
    /// Document User Role Id for full permissions
    /// </summary>
    public static readonly Guid FullPermissions = Guid.Parse("00000000-0000-0000-0011-000000000006");
}
