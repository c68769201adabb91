/*
 * Talks to the backend REST API and a separate media server for a signed-in user, and encrypts or
 * decrypts document content with tenant keys. LoginAsync gets an anti-forgery token, sends a
 * salted password hash and an optional TOTP code, and copies the auth cookies into the jar that
 * the shared HttpClient uses. Every later call goes through MakeRequest, which turns transport and
 * status failures into Api*Exception types and, on a 401, replays the stored credentials once.
 * GetTenants must run before downloads or media links, because it decrypts tenant content keys and
 * caches the tenants in _tenants. Uploads split a file into 10 MiB chunks, encrypt them in 256 KiB
 * blocks and send the chunks in parallel with retries.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using ObreVia.Core.API.Cryptography;
using ObreVia.Core.API.Cryptography.Decryptors;
using ObreVia.Core.API.Cryptography.Models;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;
using ObreVia.Core.API.Utils;
using ObreVia.Core.API.Utils.Totp;
using Microsoft.Win32.SafeHandles;
using MimeTypes;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Digests;
using OtpNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObreVia.Core.API
{
    /// <summary>
    /// Holds its own HTTP clients and caches per instance, while cookiesFromLastLogin is static and
    /// shared by all instances.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Set once a non-empty role list has been handed to DocumentUserRoleService, so GetTenants
        /// fetches roles only until that first success.
        /// </summary>
        private bool _documentUserRolesLoaded = false;
        /// <summary>
        /// Sends API requests with _cookieJar attached; HttpClientWithCookies returns it for every
        /// MakeRequest call.
        /// </summary>
        private readonly HttpClient? _http;

        /// <summary>
        /// Talks only to the media server and has its own handler without _cookieJar, so the API
        /// login cookies are not sent there.
        /// </summary>
        private readonly HttpClient? _mediaHttp;

        /// <summary>
        /// User id from the last successful login; null before login and after LogOut, which makes
        /// IsCurrentUser false for every id.
        /// </summary>
        private Guid? _lastUserId = null;

        /// <summary>
        /// Tenants whose content key decrypted in GetTenants, keyed by id; the download and
        /// media-link methods look tenants up here and fail or return null when one is missing.
        /// </summary>
        private ConcurrentDictionary<Guid, Tenant> _tenants = new ConcurrentDictionary<Guid, Tenant>();

        /// <summary>
        /// Starts signalled, so the first LoginAsync passes WaitOne; each login resets it on entry
        /// and sets it again in finally, letting only one login run at a time, including relogins
        /// started from MakeRequest.
        /// </summary>
        private AutoResetEvent _loginProcessEvent = new AutoResetEvent(true);

        private AsyncCacheLoader<string, AzureStorageAccess> _azureStorageAccessLoader = new AsyncCacheLoader<string, AzureStorageAccess>();
        /// <summary>
        /// Caches user-group lists per tenant for GetMyUserGroupsForTenant.
        /// </summary>
        private AsyncCacheLoader<string, List<UserGroup>> _myUserGroupsForTenantLoader = new AsyncCacheLoader<string, List<UserGroup>>();
        /// <summary>
        /// Plaintext block size for encryption, 262144 bytes (256 KiB); a full file chunk of
        /// 10485760 bytes holds 40 such blocks.
        /// </summary>
        private static readonly int chunk = 262144;
        /// <summary>
        /// Size of each uploaded file chunk, 10485760 bytes (10 MiB); CreatePhysicalDocument
        /// reports this value and UploadPhysicalDocumentData splits files by it, so both read the
        /// same field.
        /// </summary>
        private static readonly int fileChunk = 10485760;

        /// <summary>
        /// Taken from the OBREVIA_MEDIA_URL environment variable, with a built-in default; it needs
        /// a trailing slash, because relative paths such as api/Media are resolved against it and
        /// without the slash the last path segment would be replaced.
        /// </summary>
        private static readonly string mediaServerRoot = Environment.GetEnvironmentVariable("OBREVIA_MEDIA_URL") ?? "https://media.backend.example/";
        /// <summary>
        /// Taken from OBREVIA_API_URL or the default; it needs a trailing slash both for
        /// BaseAddress resolution and because LoginAsync appends paths such as api/gettoken by
        /// plain string concatenation.
        /// </summary>
        private static readonly string serverRoot = Environment.GetEnvironmentVariable("OBREVIA_API_URL") ?? "https://api.backend.example/";
        /// <summary>
        /// Used by the _http handler; LoginAsync adds the auth cookies here and ClearCookieJar
        /// expires them.
        /// </summary>
        private readonly CookieContainer _cookieJar = new CookieContainer();

        /// <summary>
        /// Static, so it is shared by every ApiClient instance: a login or logout through one of
        /// them changes IsAuthorized for all.
        /// </summary>
        private static CookieCollection? cookiesFromLastLogin = null;

        /// <summary>
        /// Captures the value of the .AUTH cookie from the joined Set-Cookie text, up to the next
        /// semicolon.
        /// </summary>
        private static readonly Regex matchAspxauth = new Regex(@"\.AUTH=([^\;]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Stored only after a successful login so TryRelogin can repeat it; LogOut keeps this
        /// value, so LastLogin stays readable afterwards.
        /// </summary>
        private string _lastLogin = string.Empty;

        /// <summary>
        /// Kept in memory after a successful login for TryRelogin and cleared by LogOut.
        /// </summary>
        private string _lastPassword = string.Empty;


        /// <summary>
        /// Builds two pooled clients: connections are recycled after 10 minutes or after 2 idle
        /// minutes, at most 20 per server, responses are decompressed, and proxies get the default
        /// system credentials.
        /// </summary>
        public ApiClient()
        {
            var handler = new SocketsHttpHandler
            {
                CookieContainer = _cookieJar,
                UseCookies = true,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 20,
                AutomaticDecompression = DecompressionMethods.All,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            };
            // API calls may run up to 10 minutes before HttpClient cancels them, which MakeRequest
            // reports as ApiTimeoutException.
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(serverRoot),
                Timeout = TimeSpan.FromMinutes(10)
            };

            var mediaHandler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 20,
                AutomaticDecompression = DecompressionMethods.All,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            };

            // Media calls are cancelled after 5 minutes.
            _mediaHttp = new HttpClient(mediaHandler)
            {
                BaseAddress = new Uri(mediaServerRoot),
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        /// <summary>
        /// Base32 TOTP secret used by GetTFACodeFromKey; LoginAsync overwrites it when the server
        /// returns an fst header, and LogOut sets it to null.
        /// </summary>
        public string TwoFASecret { get; set; }

        protected static void WriteLog(string message) { }

        /// <summary>
        /// True when the last login stored at least one cookie; HandleUnauthorized and LogOut set
        /// the collection to null, which makes this false.
        /// </summary>
        public bool IsAuthorized => cookiesFromLastLogin?.Count > 0;

        public string LastLogin => _lastLogin;

        /// <summary>
        /// Raised by HandleUnauthorized, so both on a 401 that a relogin could not fix and on every
        /// LogOut.
        /// </summary>
        public event Action? LoginRequired;

        public bool IsCurrentUser(Guid userId)
        {
            return userId == _lastUserId;
        }

        /// <summary>
        /// Returns the current TOTP code from TwoFASecret, or an empty string when no secret is set
        /// or it cannot be Base32-decoded or used.
        /// </summary>
        public string GetTFACodeFromKey()
        {
            if (string.IsNullOrEmpty(TwoFASecret))
            {
                return string.Empty;
            }

            // Late in a minute it blocks the thread until one second past the next minute: at
            // second 55 it waits (61 - 55) = 6 seconds, so the code is computed in a new time step
            // rather than one ending seconds later.
            var seconds = DateTime.UtcNow.Second;
            if (seconds > 50)
            {
                Task.Delay((61 - seconds) * 1000).Wait();
            }
            try
            {
                var totp = new Totp(Base32Encoding.ToBytes(TwoFASecret));
                return totp.ComputeTotp();
            }
#pragma warning disable S108 // Nested blocks of code should not be left empty
            catch (Exception)
            { }
#pragma warning restore S108 // Nested blocks of code should not be left empty
            return string.Empty;
        }

        /// <summary>
        /// Returns an empty LoginResult for a blank user name or password without contacting the
        /// server. It uses its own short-lived HttpClient, so the login requests carry no cookies
        /// from _cookieJar; the resulting auth cookies are copied into the jar afterwards.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string username, string password, string? tfaKey = null)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return new LoginResult();

            var client = new HttpClient();

            LoginResponseModel? resultModel = null;
            LoginResult result = new LoginResult();

            try
            {
                // Blocks the thread, not just the task, until any other login finishes; the gate
                // is released in finally.
                _loginProcessEvent.WaitOne();

                // The token endpoint answers with a JSON string, so its quotes are trimmed below;
                // the raw value still goes into the form field and the cookie, the trimmed one
                // into the header and the hash.
                string? token = await client.GetStringAsync(serverRoot + "api/gettoken").ConfigureAwait(false);
                WriteLog($"Logger: CryptoProvider.LogIn: succes waiting");
                if (token == null)
                {
                    WriteLog("Logger: CryptoProvider.LogIn: failed to get anti-forgery token");
                    return result;
                }

                var trimmedToken = token.Trim('"');

                var passwordHash = GetPasswordHashWithSalt(password, trimmedToken); //Hash(Hash(password) + token)
                Dictionary<string, string> loginModel = new() {
                    { "login", username },
                    { "passwordHash", passwordHash },
                    { "clientType", "Mobile" },
                    { "__RequestVerificationToken", token }
                };
                // An explicit tfaKey wins; otherwise a code is computed from the stored secret,
                // which can block for up to 10 seconds when called at second 51.
                if (!string.IsNullOrEmpty(tfaKey))
                {
                    loginModel.Add("TwoFAToken", tfaKey);
                }
                else  if (!string.IsNullOrEmpty(TwoFASecret))
                {
                    loginModel.Add("TwoFAToken", GetTFACodeFromKey());
                }
                var postContent = new FormUrlEncodedContent(loginModel);
                if (!client.DefaultRequestHeaders.Contains("RequestVerificationToken"))
                {
                    client.DefaultRequestHeaders.Add("RequestVerificationToken", trimmedToken);
                }
                if (!client.DefaultRequestHeaders.Contains("fst"))
                {
                    client.DefaultRequestHeaders.Add("fst", string.Empty);
                }
                var response = await client.PostAsync(serverRoot + "Account/JsonLogin", postContent).ConfigureAwait(false);

                if (response == null)
                {
                    WriteLog("Logger: CryptoProvider.LogIn: response is null");
                    cookiesFromLastLogin = null;
                    return new LoginResult();
                }

                try
                {
                    // Failures here other than HttpRequestException land in the empty catch below,
                    // so the method goes on to the cookie step and returns the result built so
                    // far.
                    resultModel = await response.ReadJsonObject<LoginResponseModel>().ConfigureAwait(false);

                    if (resultModel == null)
                    {
                        return new LoginResult();
                    }

                    // A successful answer may carry no errors list at all.
                    result.ErrorMessage = resultModel.errors?.FirstOrDefault();
                    // A failed login whose errors include the verification phrase, in any letter
                    // case, returns at once with TFARequired set, so the caller can ask for a code
                    // and call again with tfaKey.
                    if (!resultModel.success)
                    {
                        if (resultModel.errors?.Any(static a =>
                            a.Equals("Login verification required", StringComparison.OrdinalIgnoreCase)) == true)
                        {
                            result.TFARequired = true;
                            result.Success = false;
                            return result;
                        }
                    }

                    // On success the credentials are kept for TryRelogin, and an fst response
                    // header replaces the TOTP secret and is passed back as NewTFAKey.
                    if (resultModel != null && resultModel.success)
                    {
                        _lastLogin = username;
                        _lastPassword = password;
                        result.Success = true;
                        if (response.Headers.Contains("fst"))
                        {
                            TwoFASecret = response.Headers.GetValues("fst").FirstOrDefault();
                            result.NewTFAKey = TwoFASecret;
                        }
                        try
                        {
                            // A failure reading the user id or persisting the metadata with the
                            // password makes the whole call return an empty result, even though
                            // the server accepted the login.
                            _lastUserId = resultModel.payload.user.user.id;

                            CryptoHelper.PersistMetadata(resultModel.metadata, password);
                        }
                        catch (Exception ee)
                        {
                            WriteLog($"Logger: TryToLogIn: exception occurred while parsing response:\n{ee.Message}");
                            return new LoginResult();
                        }
                    }
                }
                catch (HttpRequestException)
                {
                    throw;
                }
                catch
                {
                }

                // Runs for every response that reached this point, successful or not. The
                // Set-Cookie values are joined with commas, e.g. "a=1; path=/,.AUTH=xyz; path=/,"
                // gives xyz as the .AUTH value; without a match the cookie gets an empty value.
                response.Headers.TryGetValues("Set-Cookie", out var setCookieValues);
                var setCookie = setCookieValues?.Aggregate("", (current, value) => current + value + ",");

                if (setCookie != null)
                {
                    var root = new Uri(serverRoot);
                    // Only the token and .AUTH cookies are kept; they are stored in the static
                    // collection for IsAuthorized and added to _cookieJar for the API host, so
                    // MakeRequest sends them.
                    cookiesFromLastLogin = new CookieCollection
                    {
                        new Cookie("__RequestVerificationToken", token, string.Empty, root.Host),
                        new Cookie(".AUTH", matchAspxauth.Match(setCookie).Groups[1].Value, string.Empty, root.Host),
                    };

                    foreach (Cookie cookie in cookiesFromLastLogin)
                        _cookieJar.Add(root, cookie);
                }
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Every other exception is rethrown as well; finally still releases the login gate
                // and disposes the client.
                WriteLog($"Logger: CryptoProvider.LogIn encountered an exception:\n{e.Message}");
                throw;
            }
            finally
            {
                _loginProcessEvent.Set();
                client.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Builds the salted hash: the SHA-512 of the password is lowercased, the quote-trimmed
        /// token is appended, and that string is hashed again.
        /// </summary>
        private static string GetPasswordHashWithSalt(string password, string token)
        {
            var passwordHash = Hash(Encoding.UTF8.GetBytes(password));
            return Hash(Encoding.UTF8.GetBytes(passwordHash?.ToLower() + token));
        }

        /// <summary>
        /// Hashes the specified bytes and returns the SHA512 hash.
        /// </summary>
        public static string Hash(byte[] data)
        {
            // Uses the BouncyCastle SHA-512 digest; the 64-byte result is encoded with
            // DataToBase64.
            var digest = new Sha512Digest();
            digest.BlockUpdate(data, 0, data.Length);
            var result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);

            return result.DataToBase64();
        }

		public void RaiseLoginRequired() => LoginRequired?.Invoke();

        /// <summary>
        /// Forgets the stored login cookies, expires those in the jar and raises LoginRequired; it
        /// does not clear the stored credentials, so a later 401 can still try a relogin.
        /// </summary>
        private void HandleUnauthorized()
        {
            cookiesFromLastLogin = null;
            ClearCookieJar();
            RaiseLoginRequired();
        }

        /// <summary>
        /// CookieContainer has no way to remove a cookie, so each one for the API host is marked
        /// expired, which stops the handler from sending it.
        /// </summary>
        private void ClearCookieJar()
        {
            foreach (Cookie cookie in _cookieJar.GetCookies(new Uri(serverRoot)))
            {
                cookie.Expired = true;
            }
        }

        private HttpClient HttpClientWithCookies() => _http;

        /// <summary>
        /// Sends already-built form content with POST through MakeRequest, so the same error
        /// mapping and relogin apply.
        /// </summary>
        internal async Task<HttpResponseMessage> PostForms(string url, CancellationToken cancellationToken, HttpContent content, bool secondTry = false)
        {
            return await MakeRequest(url, HttpMethod.Post, cancellationToken, content, secondTry);
        }

        /// <summary>
        /// Serialises a non-null contentObject with ToJsonHttpContent; a default value sends no
        /// body.
        /// </summary>
        internal async Task<HttpResponseMessage> MakeRequest<T>(string url, HttpMethod httpMethod, CancellationToken cancellationToken, T? contentObject = default, bool secondTry = false)
        {
            return await MakeRequest(url, httpMethod, cancellationToken, contentObject?.ToJsonHttpContent<T>(), secondTry);
        }

        /// <summary>
        /// Every API call in this class goes through here, so its exception types and its 401
        /// handling apply to all of them.
        /// </summary>
        internal async Task<HttpResponseMessage> MakeRequest(string url, HttpMethod httpMethod, CancellationToken cancellationToken, HttpContent? content = null, bool secondTry = false)
        {
            var client = HttpClientWithCookies();

            HttpResponseMessage response;
            try
            {
                // A fresh HttpRequestMessage is built for each send because a message cannot be
                // sent twice, which the resend after a relogin relies on.
                var request = new HttpRequestMessage(httpMethod, url)
                {
                    Content = content
                };

                response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new ApiConnectionException("Connection to API failed.");
            }
            catch (TaskCanceledException)
            {
                // Both the client timeout and a cancelled cancellationToken raise
                // TaskCanceledException, so both surface as ApiTimeoutException.
                throw new ApiTimeoutException("Request timeout.");
            }
            catch (Exception e)
            {
                throw new ApiClientException("Request error: " + e.Message);
            }

            if (!response.IsSuccessStatusCode)
            {
                switch (response.StatusCode)
                {
                    // A 400 puts the response body text into the exception message.
                    case HttpStatusCode.BadRequest:
                        var badRequest = await response.Content.ReadAsStringAsync().ConfigureAwait(false);             
                        throw new ApiValidationException("Bad request error: " + badRequest);
                    case HttpStatusCode.Unauthorized:
                    {
                        // Only the first attempt may relogin; the resend passes secondTry true, so
                        // a second 401 goes straight to the logout handling instead of looping.
                        var reloggedIn = !secondTry && await TryRelogin();

                        if (reloggedIn)
                        {
                            return await MakeRequest(url, httpMethod, cancellationToken, content, true).ConfigureAwait(false);
                        }

                        cookiesFromLastLogin = null;
                        HandleUnauthorized();

                        throw new ApiAuthenticationException("AuthenticationException.");
                    }
                    default:
                        // Every other failing status becomes ApiResponseException with the status
                        // code and body; GetDocumentUserRoles and GetDocumentMediaUrl test it for
                        // NotFound to return null.
                        var message = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        throw new ApiResponseException("API response error: " + message, response.StatusCode, message);
                }
            }

            return response;
        }

        /// <summary>
        /// Repeats LoginAsync with the stored credentials; MakeRequest resends only when the
        /// returned result reports success.
        /// </summary>
        private async Task<bool> TryRelogin()
        {
            if (string.IsNullOrEmpty(_lastLogin) || string.IsNullOrEmpty(_lastPassword))
            {
                await Task.FromResult(false);
            }
            
            WriteLog($"__RETRY LOGIN");
            return (await LoginAsync(_lastLogin!, _lastPassword!).ConfigureAwait(false)).Success;
            
        }

        public async Task<T[]> GetTenants<T>(CancellationToken cancellationToken) where T : Tenant
        {
            try
            {
                var url = "api/tenants";

                using var response =
                    await MakeRequest(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                var tenants = JsonConvert.DeserializeObject<TenantsRequestResponse<T>>(json)!;
                var items = tenants.Tenants;

                for (var i = 0; i < items.Length; i++)
                {
                    var tenant = items[i];
                    // KeyDataSecurity is Base64 text holding a Security object; its salt and the
                    // tenant keychain's public point derive a symmetric key, which decrypts the
                    // stored content key with its IV.
                    var security = tenant.KeyDataSecurity!.Base64ToObject<Security>();
                    var contentKey = CryptoHelper.DecryptData(
                        CryptoHelper.MetadataSymmetricKey(
                            security!.salt.Base64ToData(),
                            new PublicKeyPair(tenant.Keychain.KeyX, tenant.Keychain.KeyY)
                        ),
                        security.key!.Base64ToData(),
                        security.keyIV!.Base64ToData()
                    );

                    // A tenant whose content key does not decrypt is still returned to the caller
                    // but is not cached in _tenants, so later downloads and media links for it
                    // fail or return null.
                    if (contentKey != null)
                    {
                        tenant.ContentKey = contentKey;
                        if (tenant.AnonymousKeyData != null)
                        {
                            tenant.AnonymousPrivateKey = CryptoHelper.GetPrivateKey(tenant.AnonymousKeyData, contentKey.DataToBase64());
                        }
                        // Attaches only those case attributes from the shared response list that
                        // belong to this tenant.
                        tenant.CaseAttributeModels = tenants.CaseAttributes.Where(a => a.Tenant == tenant.Id).ToList();

                        // Добавляем значения выбора, формата и агентства для этого тенанта
                        foreach (var ca in tenant.CaseAttributeModels.Where(a => a.Type == CaseAttributeType.Selection || a.Type == CaseAttributeType.FileFormat || a.Type == CaseAttributeType.AgencyName))
                        {
                            ca.Values = tenants.CaseAttributeSelectionValues.Where(a => a.CaseAttribute == ca.Id).ToList();
                        }

                        // Поиск всех пользователей тенанта
                        List<CaseAttributeSelectionValue>? userValues = null;
                        foreach (var ca in tenant.CaseAttributeModels.Where(a => a.Type == CaseAttributeType.User))
                        {
                            if (userValues == null)
                            {
                                // Users are fetched at most once per tenant and only when the
                                // tenant has a User attribute; all such attributes share one list,
                                // with each value shown as name and nickname, e.g. "Jo - jo7".
                                tenant.CsiUsers = await GetCsiUsersForTenant<CsiUser>(tenant.Id, cancellationToken).ConfigureAwait(false);

                                userValues = tenant.CsiUsers.Select(a => new CaseAttributeSelectionValue
                                {
                                    Id = a.Id,
                                    Value = a.Name + " - " + a.Nickname
                                }).ToList();
                            }

                            ca.Values = userValues;
                        }

                        // Replaces any earlier entry, so calling GetTenants again refreshes the
                        // cached keys and attributes.
                        _tenants.AddOrUpdate(tenant.Id, tenant, (k, v) => tenant);
                    }
                }

                // The role list is loaded once per client; a null (404) or empty answer leaves the
                // flag unset, so the next call tries again.
                if (!_documentUserRolesLoaded)
                {
                    var roles = await GetDocumentUserRoles(cancellationToken);
                    if (roles != null && roles.Length > 0)
                    {
                        DocumentUserRoleService.InitRoleList(roles.ToImmutableDictionary(k => k.Id, v => v));
                        _documentUserRolesLoaded = true;
                    }
                }

                // Returns the full array, including tenants left without a content key.
                return tenants.Tenants;
            }
            catch (Exception x)
            {
                // Any error is wrapped into ApiClientException keeping only its message, while an
                // ApiClientException passes through; the other public methods follow the same
                // pattern.
                WriteLog("Logger: APIClient.GetTenants(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<List<UserGroup>> GetMyUserGroupsForTenant(Guid tenantId, CancellationToken cancellationToken)
        {
            try
            {
                // The key includes the tenant id, so each tenant has its own cached list; the
                // request inside uses the token the loader passes in.
                var cacheKey = $"mygroups_{tenantId}";

                return await _myUserGroupsForTenantLoader.GetAsync(async (cancellation) =>
                {
                    var url = $"api/UserGroups/me?tenantId={tenantId}";
                    using var response = await this.MakeRequest(url, HttpMethod.Get, cancellation).ConfigureAwait(false);
                    // A missing body or group list yields an empty list rather than null.
                    return (await response.ReadJsonObject<UserGroupResponse>().ConfigureAwait(false))?.UserGroups ?? new List<UserGroup>();
                }, cacheKey, 5, cancellationToken);
            }
            catch (Exception x)
            {
                WriteLog("Logger: APIClient.GetMyUserGroupsForTenant(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<T[]> GetCsiUsersForTenant<T>(Guid tenantId, CancellationToken cancellationToken) where T : CsiUser
        {
            try
            {
                var url = $"api/csiusers?tenantId={tenantId}";

                using var response =
                    await this.MakeRequest(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                var result = JsonConvert.DeserializeObject<CsiUsersResponse<T>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // A missing user list yields an empty array.
                return result?.CsiUsers ?? Array.Empty<T>();
            }
            catch (Exception x)
            {
                WriteLog("Logger: APIClient.GetCsiUsersForTenant(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<List<T>> SearchDocuments<T>(SearchDocumentsRequest searchDocumentsRequest, CancellationToken cancellationToken) where T : IDocumentDownload
        {
            try
            {
                // The request object is posted as JSON through the generic MakeRequest.
                var url = $"api/documents/search";

                using var response =
                    await MakeRequest(url, HttpMethod.Post, cancellationToken, searchDocumentsRequest).ConfigureAwait(false);

                return (await response.ReadJsonObject<DocumentsResponse<T>>()).Documents.ToList();
            }
            catch (Exception x)
            {
                WriteLog("Logger: APIClient.SearchDocuments(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<List<T>> GetFolderContent<T>(Virtual_ID id, int skip, int top, CancellationToken cancellationToken) where T : IDocumentDownload
        {
            try
            {
                // Pages with skip and top, e.g. skip=50&top=50 for the second page of 50 entries.
                var url = $"api/documents/GetFolder?folder={id}&skip={skip}&top={top}";

                // The type argument only picks the generic overload; with no content object the
                // GET is sent without a body.
                using var response =
                    await this.MakeRequest<T>(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                return (await response.ReadJsonObject<DocumentsResponse<T>>()).Documents.ToList();
            }
            catch (Exception x)
            {
                WriteLog("Logger: APIClient.GetFolderContent(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<AbstractChunkDecryptor> GetDocumentDownloadWorkerAsync(IDocumentDownload documentInfo, CancellationToken cancellationToken, int nextChunkPrepare = 0)
        {
            try
            {
                // Requires GetTenants to have cached the document's tenant; otherwise the caller
                // gets ApiClientException "Tenant not found".
                if (!_tenants.TryGetValue(documentInfo.Tenant, out var tenant))
                    throw new Exception("Tenant not found");

                var url = $"api/physicalDocuments/{documentInfo.PhysicalDocument}";

                using var response = await MakeRequest(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                var physicalDocument = (await response.ReadJsonObject<PhysicalDocumentResponse>())?.physicalDocument;
                // The key comes from the document's own anonymous metadata when present, else from
                // the tenant content key; see GetDocumentKey.
                var docKey = GetDocumentKey(documentInfo, tenant);

                // The decryptor gets this client, the key, the document id, the physical document
                // description and the caller's token.
                return new ChunkDecryptorV3(this, docKey, documentInfo.Id.Id, physicalDocument, cancellationToken);
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.GetDocumentDownloadWorkerAsync: " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        /// <summary>
        /// Reads the whole blob into memory as one array.
        /// </summary>
        internal async static Task<byte[]> GetPhysicalDocumentContent(BlobClient blobClient, CancellationToken cancellationToken)
        {
            try
            {
                return (await blobClient.DownloadContentAsync()).Value.Content.ToArray();
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.GetPhysicalDocumentContent(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<PhysicalDocument?> CreatePhysicalDocument(CancellationToken cancellationToken)
        {
            try
            {
                var url = "api/physicalDocuments";

                // Declares the layout the upload will use: chunkSize is chunk + 16 = 262160 and
                // fileChunkSize is 10485760, the same fields UploadPhysicalDocumentData splits by.
                var physicalDocument = new PhysicalDocument
                {
                    chunkSize = chunk + 16,
                    fileChunkSize = fileChunk
                };

                var response = await MakeRequest(url, HttpMethod.Post, cancellationToken, physicalDocument).ConfigureAwait(false);

                return (await response.ReadJsonObject<PhysicalDocumentResponse>())?.physicalDocument;
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.CreatePhysicalDocument: " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<byte[]> DownloadChunkDataAsync(Guid documentId, int chunkNum, CancellationToken cancellationToken)
        {
            try
            {
                // Up to three attempts with 3-second waits between them; each attempt already gets
                // MakeRequest's own relogin on a 401.
                var response = await RetryAsync(async () =>
                {
                    var resp = await MakeRequest($"api/ChunkedData?id={documentId}&num={chunkNum}", HttpMethod.Get, cancellationToken).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    return resp;
                }).ConfigureAwait(false);
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.DownloadChunkDataAsync: " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        /// <summary>
        /// Opens the file read-only while other processes may keep reading, writing or deleting it.
        /// Only IOException is retried: four attempts with 250 ms waits after the first three
        /// failures, 750 ms in all, then the last IOException is thrown.
        /// </summary>
        private static async Task<FileStream> OpenSourceWithRetryAsync(string fullPath, CancellationToken cancellationToken)
        {
            IOException? last = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    return File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                catch (IOException ex)
                {
                    last = ex;
                    if (attempt < 3)
                    {
                        await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }
            }
            throw last!;
        }

        public async Task<bool> UploadChunkDataAsync(Guid physicalDocumentId, int chunkNum, byte[] content, CancellationToken cancellationToken)
        {
            try
            {
                string checkSum;
                // The server receives the Base64 SHA-256 of the encrypted chunk as CheckSum.
                using (var sha256 = SHA256.Create())
                {
                    checkSum = Convert.ToBase64String(sha256.ComputeHash(content));
                }
                // Sends the chunk as multipart form data: id, chunk number, FromStorage false and
                // the checksum as text fields, and the bytes as a file part named Data.
                var formContent = new MultipartFormDataContent
                {
                    { new StringContent(physicalDocumentId.ToString()), "Id" },
                    { new StringContent(chunkNum.ToString()), "ChunkNumber" },
                    { new StringContent("false"), "FromStorage" },
                    { new StringContent(checkSum), "CheckSum" }
                };

                var byteArrayContent = new ByteArrayContent(content);
                byteArrayContent.Headers.Add("Content-Type", "application/octet-stream");
                formContent.Add(byteArrayContent, "Data", "blob");

                var response = await PostForms("api/ChunkedData", cancellationToken, formContent).ConfigureAwait(false);

                // Only 204 No Content counts as success; any other success code is turned into an
                // exception and then into ApiClientException.
                if (response == null || response.StatusCode != HttpStatusCode.NoContent)
                {
                    throw new Exception("Something went wrong");
                }

                return true;
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.UploadChunkData: " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }
        
        /// <summary>
        /// Returns null when the tenant has no decrypted content key; UploadPhysicalDocumentData
        /// dereferences the encryptor, so passing a null one makes each chunk task fail and the
        /// upload return false.
        /// </summary>
        public PayloadArrayEncryptor? GeneratePayloadEncryptor(Tenant tenant, BytesUploadCallBack? bytesUploadCallBack = null)
        {
            if (tenant == null || (tenant.ContentKey?.Length ?? 0) == 0)
                return null;

            return new PayloadArrayEncryptor(tenant.ContentKey!, bytesUploadCallBack);
        }

        /// <summary>
        /// Returns true only when every chunk was encrypted and uploaded, and true without any
        /// request for an empty file. It never throws: every error ends in false.
        /// </summary>
        public async Task<bool> UploadPhysicalDocumentData(Guid physicalDocumentId, PayloadArrayEncryptor? payloadArrayEncryptor,
            string fullPath, long fileSize, int fileOffset, CancellationToken cancellationToken)
        {
            try
            {
                if (fileSize == 0)
                    return true;

                // Chunk count rounds up: a 25 MiB file of 26214400 bytes gives ceil(2.5) = 3
                // chunks.
                var chunksCount = (int)Math.Ceiling((double)fileSize / fileChunk);

                // The linked source lets any failing chunk stop the rest, and it also follows the
                // caller's token.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var ct = linkedCts.Token;
                // Limits chunks in flight to twice the processor count, e.g. 16 on 8 cores, each
                // holding a plaintext buffer and an encrypted buffer of up to 10 MiB.
                using var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 2);
                {
                    using var fs = await OpenSourceWithRetryAsync(fullPath, cancellationToken).ConfigureAwait(false);
                    {
                        // Chunks read through the handle with RandomAccess at explicit offsets, so
                        // parallel reads do not share a file position.
                        var handle = fs.SafeFileHandle;

                        var tasks = Enumerable.Range(0, chunksCount).Select(async chunkIndex =>
                        {
                            // A task cancelled here throws before the try, so it never releases a
                            // slot it did not take; its exception makes Task.WhenAll throw.
                            await semaphore.WaitAsync(ct).ConfigureAwait(false);
                            if (ct.IsCancellationRequested)
                                return;

                            var dataOffset = (long)chunkIndex * fileChunk;
                            // Every chunk but the last is full size; for the 25 MiB file the last
                            // one is 26214400 - 2 * 10485760 = 5242880 bytes.
                            var dataLength = chunkIndex < chunksCount - 1 ? fileChunk : (int)(fileSize - (chunksCount - 1) * (long)fileChunk);
                            var dataContent = new byte[dataLength];
                            try
                            {
                                if (ct.IsCancellationRequested)
                                    return;

                                // Loops because a read may return fewer bytes than asked; a zero
                                // read before the buffer is full means the file shrank, and the
                                // chunk fails.
                                for (int bytesRead = 0, tryCount = 0; bytesRead < dataLength; tryCount++)
                                {
                                    var read = await RandomAccess.ReadAsync(handle, dataContent.AsMemory(bytesRead), dataOffset + bytesRead, ct).ConfigureAwait(false);
                                    if (read == 0)
                                        throw new EndOfStreamException("Unexpected end of file");

                                    bytesRead += read;
                                }

                                // The start IV depends on the chunk index, and that same value is
                                // passed for every block of the chunk.
                                var payloadFixedIV = payloadArrayEncryptor.GetStartIV(chunkIndex);
                                // Blocks hold at most chunk bytes: a 300000-byte chunk gives
                                // ceil(300000 / 262144) = 2 blocks of 262144 and 37856 bytes, a
                                // full chunk gives 40, and their encrypted outputs are appended in
                                // order.
                                var blocksCount = (int)Math.Ceiling((decimal)dataLength / chunk);
                                var data = new List<byte>(fileChunk);
                                for (int i = 0, done = 0; i < blocksCount; i++)
                                {
                                    var chunkLength = Math.Min(chunk, dataLength - done);

                                    byte[] block = new byte[chunkLength];
                                    Array.Copy(dataContent, done, block, 0, chunkLength);

                                    var encrypted = payloadArrayEncryptor.EncryptFunc(block, payloadFixedIV);

                                    data.AddRange(encrypted.EncryptedData!);
                                    done += chunkLength;
                                }
                                if (ct.IsCancellationRequested)
                                    return;

                                // Each upload gets up to three attempts through RetryAsync; the
                                // progress callback receives the plaintext length only after the
                                // chunk is stored.
                                await RetryAsync(async () =>
                                {
                                    return await UploadChunkDataAsync(physicalDocumentId, chunkIndex, data.ToArray(), ct).ConfigureAwait(false);
                                }).ConfigureAwait(false);
                                payloadArrayEncryptor.BytesUploadedCallBack?.Invoke(dataLength);
                            }
                            catch
                            {
                                // Any failure cancels the shared token, so tasks still waiting or
                                // running stop at their next check.
                                linkedCts.Cancel();
                            }
                            finally
                            {
                                semaphore.Release();
                            }
                        }).ToArray();
                        // Waits for every chunk task, so none still uses the file, the semaphore
                        // or the token source when they are disposed. Tasks cancelled at the
                        // semaphore make this throw, the outer catch logs it, and the method
                        // returns false.
                        await Task.WhenAll(tasks).ConfigureAwait(false);

                        // When the failing task was the last to run and no other task threw,
                        // WhenAll succeeds, so the cancelled token is what reports the failure.
                        if (linkedCts.IsCancellationRequested)
                            return false;

                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                WriteLog(x.Message);
            }

            return false;
        }

        /// <summary>
        /// A physicalDocumentId makes a file entry that points at uploaded content, and null makes
        /// a folder; with no parent, Folder stays null.
        /// </summary>
        public async Task<DocumentDownload?> CreateDocumentAsync(Guid? physicalDocumentId, Guid tenantId, IDocumentDownload? parentFolderInfo, string name, long size, CancellationToken cancellationToken)
        {
            var document = new DocumentUpload();

            document.Folder = parentFolderInfo?.Id;
            document.Name = name;
            document.Tenant = tenantId;

            if (physicalDocumentId != null)
            {
                document.PhysicalDocument = physicalDocumentId.Value;
                document.Type = DocumentTypeEnum.file;
                document.Size = size;
                // The MIME type comes from the name's extension, e.g. "a.pdf" maps to
                // application/pdf.
                document.MimeType = MimeTypeMap.GetMimeType(Path.GetExtension(name));
                // Every new file entry gets this fixed metadata JSON.
                document.Metadata = "{\"cryptoVersion\":\"v4\",\"uploadVersion\":\"1\"}";
            }
            else
            {
                // Folders copy the parent's shared permissions, or get an empty set when there is
                // no parent.
                document.SharedPermissions = parentFolderInfo?.SharedPermissions ?? Array.Empty<SharedPermissionsViewModel>();
                document.Type = DocumentTypeEnum.folder;
            }
            
            try
            {
                var response = await MakeRequest("api/documents", HttpMethod.Post, cancellationToken, document).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.ReadJsonObject<DocumentResponse<DocumentDownload>>();
                json!.Document!.FixDates();
                return json.Document;
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.CreateDocumentAsync: " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        public async Task<UserSettings> GetCurrentUserSettings(CancellationToken cancellationToken)
		{
			try
            {
                var url = "api/UserSettings/me";

                using var response =
                    await MakeRequest(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                // A response without settings yields a default UserSettings.
                return (await response.ReadJsonObject<UserSettingsResponse>()).UserSetting ?? new UserSettings();
            }
            catch (Exception x)
            {
                WriteLog("Logger: APIClient.GetCurrentUserSettings(): " + x.Message);
                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
		}

		/// <summary>
		/// Runs func up to three times and retries on any exception, including authentication
		/// errors and cancellation, blocking the thread for 3 seconds between attempts. Only the
		/// last exception is thrown, wrapped into ApiClientException unless it already is one;
		/// earlier ones are discarded.
		/// </summary>
		internal async static Task<T> RetryAsync<T>(Func<Task<T>> func)
        {
            Exception? exception = null;
            var attemptsCount = 3;
            for (var i = 0; i < attemptsCount; i++)
            {
                try
                {
                    var result = await func().ConfigureAwait(false);
                    return result;
                }
                catch (Exception x)
                {
                    if (i < attemptsCount - 1)
                    {
                        Task.Delay(3000).Wait();
                        continue;
                    }

                    if (x is not ApiClientException)
                        x = new ApiClientException(x.Message);

                    exception = x;
                }
            }

            throw exception!;
        }

        public async Task<ImmutableDocumentUserRole[]?> GetDocumentUserRoles(CancellationToken cancellationToken)
        {
            try
            {
                var url = "api/DocumentUserRoles";

                using var response = await MakeRequest(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                return (await response.ReadJsonObject<DocumentUserRoleResponse>().ConfigureAwait(false))?.DocumentUserRoles ?? Array.Empty<ImmutableDocumentUserRole>();
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.GetDocumentUserRoles: " + x.Message);
                // A 404 yields null, which GetTenants treats as roles not loaded yet.
                if ((x as ApiResponseException)?.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        /// <summary>
        /// Returns a link built by the media server, or null for a missing document, a folder, an
        /// uncached tenant, a name without extension, an empty token or a 404 from the API.
        /// </summary>
        public async Task<string?> GetDocumentMediaUrl(IDocumentDownload? documentDownload, CancellationToken cancellationToken)
        {
            // Если информация о документе отсутствует, ссылки тоже нет
            if ((documentDownload == null) || (documentDownload.Type == DocumentTypeEnum.folder))
            {
                return null;
            }

            try
            {
                if (!_tenants.TryGetValue(documentDownload.Tenant, out var tenant))
                    return null;

                // Получаем расширение файла.
                var ext = Path.GetExtension(documentDownload.Name.ToLower()).TrimStart('.');

                // E.g. "Clip.MP4" gives "mp4", while a name such as "README" gives an empty string
                // and the method returns null.
                if (string.IsNullOrEmpty(ext))
                {
                    return null;
                }

                var url = $"api/MediaServiceToken/{documentDownload.Id}";

                // Получаем токен.
                using var response = await MakeRequest(url, HttpMethod.Get, cancellationToken).ConfigureAwait(false);

                response.EnsureSuccessStatusCode();
                // The token comes back as a JSON string; its quotes are trimmed before it is
                // passed to the media server.
                var token = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                // Запрашиваем формирование ссылки на сервере.
                var urlResponse = await _mediaHttp.PostAsync($"api/Media", new MediaModelRequest
                {
                    Extension = ext,
                    Key = GetDocumentKey(documentDownload, tenant).DataToBase64(),
                    Token = token.Trim('"')
                }.ToJsonHttpContent(), cancellationToken).ConfigureAwait(false);

                // The media call bypasses MakeRequest, so a failing status here throws
                // HttpRequestException, which becomes ApiClientException rather than null.
                urlResponse.EnsureSuccessStatusCode();
                return (await urlResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim('"');
            }
            catch (Exception x)
            {
                WriteLog("Logger: CryptoProvider.GetDocumentMediaUrl: " + x.Message);
                if ((x as ApiResponseException)?.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                if (x is not ApiClientException)
                    x = new ApiClientException(x.Message);
                throw x;
            }
        }

        /// <summary>
        /// A document with anonymous content security has its own key, decrypted with the
        /// document's anonymous public point and the tenant's anonymous private key; any other
        /// document uses the tenant content key directly.
        /// </summary>
        private static byte[]? GetDocumentKey(IDocumentDownload documentDownload, Tenant tenant)
        {
            var documentMetaData = DocumentMetaData.FromJson(documentDownload.Metadata);
            if (!string.IsNullOrEmpty(documentMetaData?.anonymousContentSecurity))
            {
                return CryptoHelper.DecryptDataKeyFromContentSecurity(documentMetaData.anonymousContentSecurity, new PublicKeyPair(documentMetaData.anonymousKeyX, documentMetaData.anonymousKeyY), tenant.AnonymousPrivateKey);
            }

            return tenant.ContentKey;
        }

        /// <summary>
        /// Clears the password, user id, TOTP secret and cookies, then raises LoginRequired through
        /// HandleUnauthorized. The login name is kept, so LastLogin still returns it while a
        /// relogin attempt has no password.
        /// </summary>
        public void LogOut()
        {
            _lastUserId = null;
            _lastPassword = string.Empty;
            TwoFASecret = null;
            cookiesFromLastLogin = null;

            HandleUnauthorized();
        }
    }
}
