// Stand-in for the ObreVia backend and its media server, which can't be had here: a small
// in-memory ASP.NET Core server that answers every route ApiClient calls, doing the real work
// (sign-in with two-factor codes, key wrapping, encrypted chunk storage, folder rights, search,
// media decryption). One process serves both roles. Start it with
//   dotnet run --project stubs/ObreVia.Server -- --urls http://127.0.0.1:5080
// and point the client at it with OBREVIA_API_URL and OBREVIA_MEDIA_URL.
using System.Text.Json;
using System.Text.Json.Serialization;
using ObreVia.Server;

var (app, _) = BackendServer.Create(args);
app.Run();

namespace ObreVia.Server
{
    public static class BackendServer
    {
        private const string SessionCookie = ".AUTH";

        /// <summary>
        /// Builds the server from seed.json beside it; the caller starts it and may hold the
        /// Backend to act on its state.
        /// </summary>
        public static (WebApplication App, Backend Backend) Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // Enums are read by name only, as the real server does, so a client sending numbers fails here.
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(allowIntegerValues: false)));

            var seedOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
            var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), seedOptions)!;
            var backend = new Backend(seed);
            var app = builder.Build();

            // Every api/ route but the token and the media server's own needs a live session.
            app.Use(async (context, next) =>
            {
                backend.CountRequest();
                var path = context.Request.Path;
                if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/gettoken") && !path.StartsWithSegments("/api/Media"))
                {
                    var user = backend.UserOfSession(context.Request.Cookies[SessionCookie]);
                    if (user == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                    context.Items["user"] = user.Value;
                }
                await next();
            });

            static Guid User(HttpContext context) => (Guid)context.Items["user"]!;

            app.MapGet("/api/gettoken", () => Results.Json(backend.IssueToken()));

            app.MapPost("/Account/JsonLogin", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var outcome = backend.Login(form["login"].ToString(), form["passwordHash"].ToString(), form["__RequestVerificationToken"].ToString(),
                    context.Request.Headers["RequestVerificationToken"].FirstOrDefault(), form["TwoFAToken"].FirstOrDefault(),
                    context.Request.Headers.ContainsKey("fst"));
                if (outcome.Session != null)
                {
                    context.Response.Cookies.Append(SessionCookie, outcome.Session, new CookieOptions { HttpOnly = true, Path = "/" });
                }
                if (outcome.TwoFactorSecret != null)
                {
                    context.Response.Headers["fst"] = outcome.TwoFactorSecret;
                }
                return Results.Json(outcome.Body);
            });

            app.MapGet("/api/tenants", (HttpContext context) => Results.Json(backend.Tenants(User(context))));
            app.MapGet("/api/csiusers", (HttpContext context, Guid tenantId) => Results.Json(backend.CsiUsers(User(context), tenantId)));
            app.MapGet("/api/UserGroups/me", (HttpContext context, Guid tenantId) => Results.Json(backend.MyUserGroups(User(context), tenantId)));
            app.MapGet("/api/DocumentUserRoles", () => Results.Json(new { documentUserRoles = backend.Seed.Roles }));
            app.MapGet("/api/UserSettings/me", (HttpContext context) => Results.Json(backend.UserSettings(User(context))));

            app.MapPost("/api/documents/search", (HttpContext context, SearchRequest request) =>
                Results.Json(new { documents = backend.Search(User(context), request) }));

            app.MapGet("/api/documents/GetFolder", (HttpContext context, string folder, int skip, int top) =>
                backend.FolderContent(User(context), folder, skip, top) is { } documents
                    ? Results.Json(new { documents })
                    : Results.NotFound());

            app.MapPost("/api/documents", (HttpContext context, DocumentUploadRequest request) =>
                backend.Create(User(context), request) is { } document
                    ? Results.Json(new { document })
                    : Results.BadRequest("The folder or tenant is not available."));

            app.MapPost("/api/physicalDocuments", (PhysicalDocumentRequest request) =>
                Results.Json(new { physicalDocument = Wire(backend.CreatePhysical(request)) }));

            app.MapGet("/api/physicalDocuments/{id:guid}", (Guid id) =>
                backend.PhysicalDocuments.TryGetValue(id, out var physical)
                    ? Results.Json(new { physicalDocument = Wire(physical) })
                    : Results.NotFound());

            app.MapPost("/api/ChunkedData", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var file = form.Files["Data"];
                if (file == null || !Guid.TryParse(form["Id"], out var id) || !int.TryParse(form["ChunkNumber"], out var number))
                {
                    return Results.BadRequest("Id, ChunkNumber and Data are required.");
                }
                using var data = new MemoryStream();
                await file.CopyToAsync(data);
                return backend.StoreChunk(id, number, data.ToArray(), form["CheckSum"].ToString())
                    ? Results.NoContent()
                    : Results.BadRequest("Unknown physical document or checksum mismatch.");
            });

            app.MapGet("/api/ChunkedData", (HttpContext context, Guid id, int num) =>
                backend.Chunk(User(context), id, num) is { } chunk
                    ? Results.Bytes(chunk, "application/octet-stream")
                    : Results.NotFound());

            app.MapGet("/api/MediaServiceToken/{id:guid}", (HttpContext context, Guid id) =>
                backend.MediaToken(User(context), id) is { } token ? Results.Json(token) : Results.NotFound());

            app.MapPost("/api/Media", (HttpContext context, MediaRequest request) =>
                backend.PublishMedia(request) is { } name
                    ? Results.Json($"{context.Request.Scheme}://{context.Request.Host}/media/{name}")
                    : Results.BadRequest("The token or key is not valid."));

            app.MapGet("/media/{name}", (string name) =>
                backend.Media(name) is { } media ? Results.Bytes(media.Data, media.ContentType, enableRangeProcessing: true) : Results.NotFound());

            return (app, backend);
        }

        private static object Wire(StoredPhysicalDocument physical)
        {
            return new { id = physical.Id, count = physical.Chunks.Count, chunkSize = physical.ChunkSize, fileChunkSize = physical.FileChunkSize };
        }
    }
}
