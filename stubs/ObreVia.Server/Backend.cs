// Part of the stand-in ObreVia backend (stubs/ObreVia.Server): its in-memory state and rules.
// Accounts, tenant and documents come from seed.json; every key is generated at start, and the
// seeded files are encrypted the way the client's uploader encrypts them.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using OtpNet;

namespace ObreVia.Server
{
    public class Backend
    {
        /// <summary>Plaintext bytes of one uploaded file chunk, as the client splits files.</summary>
        private const int FileChunk = 10485760;

        private record Account(SeedUser User, EcKey Key, object Metadata);

        private record Grant(EcKey Keychain, string KeyDataSecurity);

        private record TenantKeys(byte[] ContentKey, EcKey Anonymous, object AnonymousKeyData, Dictionary<Guid, Grant> Grants);

        private readonly Dictionary<Guid, Account> _accounts = new();
        private readonly Dictionary<Guid, TenantKeys> _tenantKeys = new();
        private readonly ConcurrentDictionary<string, Guid> _sessions = new();
        private readonly ConcurrentDictionary<string, bool> _tokens = new();
        private readonly ConcurrentDictionary<string, Guid> _mediaTokens = new();
        private readonly ConcurrentDictionary<string, byte[]> _media = new();
        private readonly FileExtensionContentTypeProvider _contentTypes = new();
        private int _requestCount;

        public Seed Seed { get; }
        public ConcurrentDictionary<Guid, Document> Documents { get; } = new();
        public ConcurrentDictionary<Guid, StoredPhysicalDocument> PhysicalDocuments { get; } = new();
        public int RequestCount => _requestCount;

        public Backend(Seed seed)
        {
            Seed = seed;
            foreach (var user in seed.Users)
            {
                var key = ServerCrypto.NewKey();
                _accounts[user.Id] = new Account(user, key, ServerCrypto.SealPrivateKey(key, user.Password));
            }

            foreach (var tenant in seed.Tenants)
            {
                var contentKey = ServerCrypto.RandomBytes(32);
                var anonymous = ServerCrypto.NewKey();
                // One keychain per user and tenant: the client caches the derived secret by the
                // keychain's point.
                var grants = tenant.Users.ToDictionary(u => u, u =>
                {
                    var keychain = ServerCrypto.NewKey();
                    var userKey = _accounts[u].Key;
                    return new Grant(keychain, ServerCrypto.WrapKey(ServerCrypto.SharedSecret(keychain.PrivateKey, userKey.X, userKey.Y), contentKey));
                });
                _tenantKeys[tenant.Id] = new TenantKeys(contentKey, anonymous,
                    ServerCrypto.SealPrivateKey(anonymous, Convert.ToBase64String(contentKey)), grants);
            }

            var now = DateTime.UtcNow;
            foreach (var item in seed.Documents)
            {
                var document = new Document
                {
                    Key = item.Id,
                    Parent = item.Folder,
                    Tenant = item.Tenant,
                    Type = item.Type,
                    Name = item.Name,
                    Owner = item.Owner,
                    IsCaseFolder = item.IsCaseFolder,
                    UploadDate = now,
                    LastTouch = now,
                    SharedPermissions = item.SharedPermissions,
                    CaseAttributeValues = item.CaseAttributeValues,
                };
                if (item.Type == DocumentType.file)
                {
                    var content = item.Bytes();
                    var key = _tenantKeys[item.Tenant].ContentKey;
                    if (item.Anonymous)
                    {
                        (key, document.Metadata) = AnonymousKey(_tenantKeys[item.Tenant].Anonymous);
                    }
                    document.PhysicalDocument = StoreEncrypted(content, key);
                    document.Size = content.Length;
                    document.MimeType = ContentType(item.Name);
                }
                Documents[document.Key] = document;
            }
        }

        /// <summary>
        /// An anonymous submitter has no account: the file gets its own key, wrapped for the
        /// tenant's anonymous key by the submitter's one-time key, whose point rides in metadata.
        /// </summary>
        private static (byte[] Key, string Metadata) AnonymousKey(EcKey tenantAnonymous)
        {
            var documentKey = ServerCrypto.RandomBytes(32);
            var submitter = ServerCrypto.NewKey();
            var security = ServerCrypto.WrapKey(ServerCrypto.SharedSecret(submitter.PrivateKey, tenantAnonymous.X, tenantAnonymous.Y), documentKey);
            var metadata = JsonSerializer.Serialize(new
            {
                cryptoVersion = "v4",
                uploadVersion = "1",
                anonymousContentSecurity = security,
                anonymousKeyX = submitter.X,
                anonymousKeyY = submitter.Y,
            });
            return (documentKey, metadata);
        }

        private Guid StoreEncrypted(byte[] content, byte[] key)
        {
            var physical = new StoredPhysicalDocument { Id = Guid.NewGuid(), ChunkSize = ServerCrypto.Block + 16, FileChunkSize = FileChunk };
            for (var i = 0; i * FileChunk < content.Length; i++)
            {
                var plain = content.AsSpan(i * FileChunk, Math.Min(FileChunk, content.Length - i * FileChunk));
                physical.Chunks[i] = ServerCrypto.EncryptChunk(key, plain, i);
            }
            PhysicalDocuments[physical.Id] = physical;
            return physical.Id;
        }

        private string ContentType(string name)
        {
            return _contentTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream";
        }

        public void CountRequest() => Interlocked.Increment(ref _requestCount);

        /// <summary>Forgets every signed-in session, as a server restart or timeout would.</summary>
        public void DropSessions() => _sessions.Clear();

        public string IssueToken()
        {
            var token = NewToken(24);
            _tokens[token] = true;
            return token;
        }

        public Guid? UserOfSession(string? session)
        {
            return session != null && _sessions.TryGetValue(session, out var user) ? user : null;
        }

        private static string Hash(string text)
        {
            return Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }

        public record LoginOutcome(object Body, string? Session, string? TwoFactorSecret);

        /// <summary>
        /// The client proves the password by Hash(lowercase Hash(password) + token) with a token
        /// this server issued; each token serves one attempt.
        /// </summary>
        public LoginOutcome Login(string login, string passwordHash, string formToken, string? headerToken, string? code, bool wantsSecret)
        {
            var token = formToken.Trim('"');
            var account = _accounts.Values.FirstOrDefault(a => a.User.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
            if (token != headerToken || !_tokens.TryRemove(token, out _) || account == null
                || passwordHash != Hash(Hash(account.User.Password).ToLowerInvariant() + token))
            {
                return new LoginOutcome(new { success = false, errors = new[] { "Invalid login or password." } }, null, null);
            }

            var secret = account.User.TwoFactorSecret;
            if (secret != null && (string.IsNullOrEmpty(code)
                || !new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay)))
            {
                return new LoginOutcome(new { success = false, errors = new[] { "Login verification required" } }, null, null);
            }

            var session = NewToken(32);
            _sessions[session] = account.User.Id;
            var body = new
            {
                success = true,
                // A successful answer carries no errors list.
                errors = (string[]?)null,
                metadata = account.Metadata,
                payload = new
                {
                    user = new { user = new { id = account.User.Id, name = account.User.Name, nickname = account.User.Nickname, emails = new[] { account.User.Login } } },
                    isTwoFactorAuth = secret != null,
                },
            };
            return new LoginOutcome(body, session, wantsSecret ? secret : null);
        }

        private SeedTenant? TenantOf(Guid user, Guid tenantId)
        {
            return Seed.Tenants.FirstOrDefault(t => t.Id == tenantId && t.Users.Contains(user));
        }

        private IEnumerable<SeedGroup> GroupsOf(Guid user, Guid tenantId)
        {
            return (TenantOf(user, tenantId)?.UserGroups ?? []).Where(g => g.Members.Contains(user));
        }

        private static string NewToken(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
        }

        public object Tenants(Guid user)
        {
            var tenants = Seed.Tenants.Where(t => t.Users.Contains(user)).ToList();
            return new
            {
                tenants = tenants.Select(t =>
                {
                    var keys = _tenantKeys[t.Id];
                    var grant = keys.Grants[user];
                    return new
                    {
                        id = t.Id,
                        name = t.Name,
                        keyDataSecurity = grant.KeyDataSecurity,
                        keychain = new { id = t.Id, keyX = grant.Keychain.X, keyY = grant.Keychain.Y },
                        anonymousKeyData = keys.AnonymousKeyData,
                        caseViewProfiles = JsonSerializer.Serialize(new { CaseProfilesView = t.CaseViewProfiles }),
                        caseLevelAttributes = t.CaseAttributes.Where(a => a.Level == AttributeLevel.CaseLevel).Select(a => a.Id),
                        contentLevelAttributes = t.CaseAttributes.Where(a => a.Level == AttributeLevel.ContentLevel).Select(a => a.Id),
                        userGroups = GroupsOf(user, t.Id).Select(g => g.Id),
                    };
                }),
                userGroups = tenants.SelectMany(t => t.UserGroups.Select(g => new { id = g.Id, tenant = t.Id, name = g.Name })),
                caseAttributes = tenants.SelectMany(t => t.CaseAttributes.Select(a => new
                {
                    id = a.Id,
                    tenant = t.Id,
                    displayName = a.DisplayName,
                    type = a.Type,
                    level = a.Level,
                    isRequired = a.IsRequired,
                    order = a.Order,
                    isCaseName = a.IsCaseName,
                    selectionValues = a.Values.Select(v => v.Id),
                })),
                caseAttributeSelectionValues = tenants.SelectMany(t => t.CaseAttributes.SelectMany(a => a.Values.Select((v, i) => new
                {
                    id = v.Id,
                    value = v.Value,
                    order = i,
                    caseAttribute = a.Id,
                }))),
            };
        }

        public object CsiUsers(Guid user, Guid tenantId)
        {
            var members = TenantOf(user, tenantId)?.Users ?? [];
            return new { csiUsers = members.Select(u => _accounts[u].User).Select(u => new { id = u.Id, name = u.Name, nickname = u.Nickname }) };
        }

        public object MyUserGroups(Guid user, Guid tenantId)
        {
            return new { userGroups = GroupsOf(user, tenantId).Select(g => new { id = g.Id, tenant = tenantId, name = g.Name }) };
        }

        public object UserSettings(Guid user)
        {
            var account = _accounts[user].User;
            var settings = JsonSerializer.Serialize(new { caseTenantId = account.SettingsTenant, caseViewProfileStructure = account.SettingsProfiles });
            return new { userSetting = new { id = user, fullName = account.Name, frontEndSetting = settings } };
        }

        /// <summary>
        /// A document is seen by its owner, and by members of a group that it or a folder above
        /// it is shared with under a role that can view.
        /// </summary>
        public bool CanSee(Guid user, Document? document)
        {
            return Holds(user, document, r => r.CanView);
        }

        /// <summary>
        /// Whether the user owns the document or a folder above it, or one of the user's groups
        /// holds a role there that grants the right.
        /// </summary>
        private bool Holds(Guid user, Document? document, Func<SeedRole, bool> right)
        {
            var groups = document == null ? [] : GroupsOf(user, document.Tenant).Select(g => g.Id).ToList();
            for (var current = document; current != null; current = current.Parent is Guid parent ? Documents.GetValueOrDefault(parent) : null)
            {
                if (current.Owner == user || current.SharedPermissions.Any(sp => groups.Contains(sp.UserGroup)
                        && Seed.Roles.Any(r => r.Id == sp.DocumentUserRole && right(r))))
                {
                    return true;
                }
            }
            return false;
        }

        private static IEnumerable<Document> Ordered(IEnumerable<Document> documents, int skip, int top)
        {
            return documents.OrderBy(d => d.Type).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Skip(skip).Take(top);
        }

        private IEnumerable<Document> Children(Guid folder)
        {
            return Documents.Values.Where(d => d.Parent == folder);
        }

        /// <summary>
        /// Without filters: the top level, or StartFolder's children. With filters: documents
        /// under StartFolder, or anywhere in the tenant, whose values match every filter.
        /// </summary>
        public List<Document> Search(Guid user, SearchRequest request)
        {
            var start = request.StartFolder?.Id;
            IEnumerable<Document> found;
            if (request.AttributeFilters.Count == 0)
            {
                found = start == null ? Documents.Values.Where(d => d.Parent == null) : Children(start.Value);
            }
            else
            {
                var scope = start == null ? Documents.Values : Descendants(start.Value);
                var types = Seed.Tenants.Where(t => t.Id == request.Tenant).SelectMany(t => t.CaseAttributes).ToDictionary(a => a.Id, a => a.Type);
                found = scope.Where(d => request.AttributeFilters.All(f => types.TryGetValue(f.Attribute, out var type) && Matches(d, f, type)));
            }
            return Ordered(found.Where(d => d.Tenant == request.Tenant && CanSee(user, d)), request.Skip, request.Top).ToList();
        }

        private IEnumerable<Document> Descendants(Guid folder)
        {
            foreach (var child in Children(folder))
            {
                yield return child;
                foreach (var below in Descendants(child.Key))
                {
                    yield return below;
                }
            }
        }

        /// <summary>
        /// Ids, numbers and dates match by value; text matches when it contains what was typed,
        /// ignoring case, since the quick search sends the words as typed.
        /// </summary>
        private static bool Matches(Document document, SearchFilter filter, AttributeType type)
        {
            var text = filter.Value1 ?? string.Empty;
            return document.CaseAttributeValues.Any(v => v.Attribute == filter.Attribute && type switch
            {
                AttributeType.Text or AttributeType.CaseName => v.StringValue?.Contains(text, StringComparison.OrdinalIgnoreCase) == true,
                AttributeType.Number => long.TryParse(text, out var number) && v.NumberValue == number,
                AttributeType.Date => (DateTime.TryParse(text, CultureInfo.InvariantCulture, out var date) || DateTime.TryParse(text, out date))
                    && v.DateValue?.Date == date.Date,
                AttributeType.User => Guid.TryParse(text, out var id) && v.UserValue == id,
                _ => Guid.TryParse(text, out var id) && v.SelectionListValue == id,
            });
        }

        /// <summary>A folder's children, paged; null when the folder is unknown or hidden.</summary>
        public List<Document>? FolderContent(Guid user, string folder, int skip, int top)
        {
            // Virtual folders are the server's own groupings; this one has none, so they are empty.
            if (folder.StartsWith("virtual-", StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }
            if (!Guid.TryParse(folder, out var id) || !CanSee(user, Documents.GetValueOrDefault(id)))
            {
                return null;
            }
            return Ordered(Children(id), skip, top).ToList();
        }

        public Document? Create(Guid user, DocumentUploadRequest request)
        {
            var parent = request.Folder?.Id;
            if (TenantOf(user, request.Tenant) == null || (parent != null && !Holds(user, Documents.GetValueOrDefault(parent.Value), r => r.CanUploadToFolder))
                || (request.PhysicalDocument is Guid physical && !PhysicalDocuments.ContainsKey(physical)))
            {
                return null;
            }
            var now = DateTime.UtcNow;
            var document = new Document
            {
                Key = Guid.NewGuid(),
                Parent = parent,
                Tenant = request.Tenant,
                PhysicalDocument = request.PhysicalDocument,
                Type = request.Type,
                Size = request.Size,
                Name = request.Name,
                MimeType = request.MimeType,
                Metadata = request.Metadata,
                Owner = user,
                UploadDate = now,
                LastTouch = now,
                CaseAttributeValues = request.CaseAttributeValues ?? [],
                SharedPermissions = request.SharedPermissions ?? [],
            };
            Documents[document.Key] = document;
            return document;
        }

        public StoredPhysicalDocument CreatePhysical(PhysicalDocumentRequest request)
        {
            var physical = new StoredPhysicalDocument { Id = Guid.NewGuid(), ChunkSize = request.ChunkSize, FileChunkSize = request.FileChunkSize };
            PhysicalDocuments[physical.Id] = physical;
            return physical;
        }

        /// <summary>Keeps a chunk only when its Base64 SHA-256 matches what the client sent.</summary>
        public bool StoreChunk(Guid physicalId, int number, byte[] data, string checkSum)
        {
            if (!PhysicalDocuments.TryGetValue(physicalId, out var physical) || Convert.ToBase64String(SHA256.HashData(data)) != checkSum)
            {
                return false;
            }
            physical.Chunks[number] = data;
            return true;
        }

        public byte[]? Chunk(Guid user, Guid documentId, int number)
        {
            var document = Documents.GetValueOrDefault(documentId);
            if (!CanSee(user, document) || document!.PhysicalDocument is not Guid physical)
            {
                return null;
            }
            return PhysicalDocuments.GetValueOrDefault(physical)?.Chunks.GetValueOrDefault(number);
        }

        public string? MediaToken(Guid user, Guid documentId)
        {
            if (!CanSee(user, Documents.GetValueOrDefault(documentId)))
            {
                return null;
            }
            var token = NewToken(24);
            _mediaTokens[token] = documentId;
            return token;
        }

        /// <summary>
        /// Decrypts the document with the key the client sent and keeps the plain bytes under a
        /// new name; null for an unknown token or a key that does not open the content.
        /// </summary>
        public string? PublishMedia(MediaRequest request)
        {
            if (!_mediaTokens.TryRemove(request.Token, out var documentId)
                || Documents.GetValueOrDefault(documentId)?.PhysicalDocument is not Guid physicalId
                || !PhysicalDocuments.TryGetValue(physicalId, out var physical))
            {
                return null;
            }
            try
            {
                var key = Convert.FromBase64String(request.Key);
                using var plain = new MemoryStream();
                foreach (var chunk in physical.Chunks.OrderBy(c => c.Key))
                {
                    plain.Write(ServerCrypto.DecryptChunk(key, chunk.Value, chunk.Key, physical.ChunkSize));
                }
                var name = $"{Guid.NewGuid():N}.{request.Extension}";
                _media[name] = plain.ToArray();
                return name;
            }
            catch (Exception e) when (e is FormatException or Org.BouncyCastle.Crypto.InvalidCipherTextException)
            {
                return null;
            }
        }

        public (byte[] Data, string ContentType)? Media(string name)
        {
            return _media.TryGetValue(name, out var data) ? (data, ContentType(name)) : null;
        }
    }
}
