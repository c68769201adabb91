// Part of the stand-in ObreVia backend (stubs/ObreVia.Server): what it keeps in memory and the
// shapes of what ApiClient sends and reads. Ids go out as text, as Virtual_ID reads them; ids come
// in as the objects the client's Newtonsoft JSON writes.
using System.Text.Json.Serialization;

namespace ObreVia.Server
{
    public enum DocumentType
    {
        folder,
        file
    }

    public enum AttributeType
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

    public enum AttributeLevel
    {
        CaseLevel,
        ContentLevel
    }

    /// <summary>A Virtual_ID as the client serialises it.</summary>
    public record ClientId(bool IsVirtual, Guid Id);

    public class SharedPermission
    {
        public string? Id { get; set; }
        public Guid UserGroup { get; set; }
        public Guid DocumentUserRole { get; set; }
    }

    public class AttributeValue
    {
        public string? Id { get; set; }
        public Guid Attribute { get; set; }
        public AttributeType? Type { get; set; }
        public AttributeLevel? Level { get; set; }
        public long? NumberValue { get; set; }
        public string? StringValue { get; set; }
        public Guid? UserValue { get; set; }
        public DateTime? DateValue { get; set; }
        public Guid? SelectionListValue { get; set; }
        public bool? IsCaseName { get; set; }
    }

    public class Document
    {
        [JsonIgnore]
        public Guid Key { get; set; }
        [JsonIgnore]
        public Guid? Parent { get; set; }

        public string Id => Key.ToString();
        public string? Folder => Parent?.ToString();
        public Guid Tenant { get; set; }
        public Guid? PhysicalDocument { get; set; }
        public DocumentType Type { get; set; }
        public long? Size { get; set; }
        public string? Name { get; set; }
        public string? MimeType { get; set; }
        public DateTime? UploadDate { get; set; }
        public DateTime LastTouch { get; set; }
        public string? Metadata { get; set; }
        public Guid Owner { get; set; }
        public bool IsCaseFolder { get; set; }
        public bool IsVirtual => false;
        public List<AttributeValue> CaseAttributeValues { get; set; } = [];
        public List<SharedPermission> SharedPermissions { get; set; } = [];
        public List<Guid> ViewedByUsers { get; set; } = [];
        public List<Guid> DownloadedByUsers { get; set; } = [];
    }

    /// <summary>Encrypted file chunks by number, with the layout the uploader announced.</summary>
    public class StoredPhysicalDocument
    {
        public Guid Id { get; init; }
        public int ChunkSize { get; init; }
        public int FileChunkSize { get; init; }
        public System.Collections.Concurrent.ConcurrentDictionary<int, byte[]> Chunks { get; } = new();
    }

    public class DocumentUploadRequest
    {
        public Guid Tenant { get; set; }
        public ClientId? Folder { get; set; }
        public Guid? PhysicalDocument { get; set; }
        public DocumentType Type { get; set; }
        public long? Size { get; set; }
        public string? Name { get; set; }
        public string? MimeType { get; set; }
        public string? Metadata { get; set; }
        public List<AttributeValue>? CaseAttributeValues { get; set; }
        public List<SharedPermission>? SharedPermissions { get; set; }
    }

    public class SearchRequest
    {
        public Guid Tenant { get; set; }
        public int Top { get; set; } = 1000;
        public int Skip { get; set; }
        public ClientId? StartFolder { get; set; }
        public List<SearchFilter> AttributeFilters { get; set; } = [];
    }

    public class SearchFilter
    {
        public Guid Attribute { get; set; }
        public string? Value1 { get; set; }
    }

    public class PhysicalDocumentRequest
    {
        public int ChunkSize { get; set; }
        public int FileChunkSize { get; set; }
    }

    public class MediaRequest
    {
        public string Extension { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }

    /// <summary>seed.json: the accounts, tenant, roles and documents the server starts with.</summary>
    public class Seed
    {
        public List<SeedUser> Users { get; set; } = [];
        public List<SeedTenant> Tenants { get; set; } = [];
        public List<SeedRole> Roles { get; set; } = [];
        public List<SeedDocument> Documents { get; set; } = [];
    }

    public class SeedUser
    {
        public Guid Id { get; set; }
        public string Login { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string? TwoFactorSecret { get; set; }
        public Guid? SettingsTenant { get; set; }
        public Dictionary<Guid, string> SettingsProfiles { get; set; } = [];
    }

    public class SeedTenant
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<Guid> Users { get; set; } = [];
        public List<SeedAttribute> CaseAttributes { get; set; } = [];
        public List<SeedGroup> UserGroups { get; set; } = [];
        public List<SeedProfile> CaseViewProfiles { get; set; } = [];
    }

    public class SeedAttribute
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public AttributeType Type { get; set; }
        public AttributeLevel Level { get; set; }
        public int Order { get; set; }
        public bool IsRequired { get; set; }
        public bool IsCaseName { get; set; }
        public List<SeedValue> Values { get; set; } = [];
    }

    public class SeedValue
    {
        public Guid Id { get; set; }
        public string Value { get; set; } = string.Empty;
    }

    public class SeedGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<Guid> Members { get; set; } = [];
    }

    public class SeedProfile
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Order { get; set; }
        public List<Guid> AttributesIds { get; set; } = [];
    }

    public class SeedRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool CanView { get; set; }
        public bool CanDownload { get; set; }
        public bool CanUploadToFolder { get; set; }
    }

    public class SeedDocument
    {
        public Guid Id { get; set; }
        public Guid Tenant { get; set; }
        public Guid? Folder { get; set; }
        public DocumentType Type { get; set; }
        public string Name { get; set; } = string.Empty;
        public Guid Owner { get; set; }
        public bool IsCaseFolder { get; set; }
        /// <summary>Submitted with no account: the file carries its own key for the tenant.</summary>
        public bool Anonymous { get; set; }
        /// <summary>Base64 content, or else this many bytes generated from the id.</summary>
        public string? Content { get; set; }
        public int RandomBytes { get; set; }
        public List<SharedPermission> SharedPermissions { get; set; } = [];
        public List<AttributeValue> CaseAttributeValues { get; set; } = [];

        public byte[] Bytes()
        {
            if (Content != null)
            {
                return Convert.FromBase64String(Content);
            }
            var bytes = new byte[RandomBytes];
            new Random(Id.GetHashCode()).NextBytes(bytes);
            return bytes;
        }
    }
}
