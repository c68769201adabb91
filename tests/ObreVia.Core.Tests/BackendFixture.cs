using Microsoft.AspNetCore.Builder;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;
using ObreVia.Core.DocumentTasks;
using ObreVia.Server;

// The library keeps the signed-in user's keys and cookies in static state, as one program does,
// so tests that sign in run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObreVia.Core.Tests
{
    /// <summary>
    /// Starts the stand-in server on a free loopback port and points the client at it before the
    /// first ApiClient, then starts the task queue as App does.
    /// </summary>
    public sealed class BackendFixture : IAsyncLifetime
    {
        private static readonly string tempRoot = Path.Combine(Path.GetTempPath(), $"obrevia-tests-{Environment.ProcessId}");
        private WebApplication? _app;

        public Backend Backend { get; private set; } = null!;

        public SeedUser Alice => Backend.Seed.Users.Single(u => u.TwoFactorSecret == null);

        public SeedUser Bob => Backend.Seed.Users.Single(u => u.TwoFactorSecret != null);

        public async Task InitializeAsync()
        {
            (_app, Backend) = BackendServer.Create(["--urls", "http://127.0.0.1:0"]);
            await _app.StartAsync();
            var url = _app.Urls.First() + "/";
            Environment.SetEnvironmentVariable("OBREVIA_API_URL", url);
            Environment.SetEnvironmentVariable("OBREVIA_MEDIA_URL", url);
            TasksManager.Init(CancellationToken.None);
        }

        public async Task DisposeAsync()
        {
            await _app!.StopAsync();
            if (Directory.Exists(tempRoot))
            {
                Directory.Delete(tempRoot, true);
            }
        }

        /// <summary>Signs Alice in and loads her tenant, as the main window does first.</summary>
        public async Task<(ApiClient Client, Tenant Tenant)> SignInAsync()
        {
            var client = new ApiClient();
            Assert.True((await client.LoginAsync(Alice.Login, Alice.Password)).Success);
            var tenants = await client.GetTenants<Tenant>(CancellationToken.None);
            return (client, tenants.Single());
        }

        public static async Task<DocumentDownload> TopLevelAsync(ApiClient client, Tenant tenant, string name)
        {
            var top = await client.SearchDocuments<DocumentDownload>(new SearchDocumentsRequest { Tenant = tenant.Id }, CancellationToken.None);
            return top.Single(d => d.Name == name);
        }

        public static async Task<DocumentDownload> ChildAsync(ApiClient client, ObreVia.Core.API.Models.Interfaces.IDocumentDownload folder, string name)
        {
            var content = await client.GetFolderContent<DocumentDownload>(folder.Id, 0, 1000, CancellationToken.None);
            return content.Single(d => d.Name == name);
        }

        public byte[] SeedContent(string name) => Backend.Seed.Documents.Single(d => d.Name == name).Bytes();

        public static string NewTempFolder()
        {
            var path = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }
}
