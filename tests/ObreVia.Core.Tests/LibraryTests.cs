/*
 * Signs Alice in against the shared fixture server and checks what ApiClient returns: tenant
 * attributes and saved settings, top-level search with an attribute filter, folder paging, and how
 * error answers surface as the client's exceptions.
 */
using System.Net;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;

namespace ObreVia.Core.Tests
{
    /// <summary>
    /// Shares the one BackendFixture, and so the seeded server and its state, with the other
    /// classes in the backend collection.
    /// </summary>
    [Collection("backend")]
    public class LibraryTests
    {
        private readonly BackendFixture _fixture;

        public LibraryTests(BackendFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task TenantComesWithItsAttributesAndTheSavedSettings()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            var seedTenant = _fixture.Backend.Seed.Tenants.Single();
            Assert.Equal(seedTenant.Name, tenant.Name);
            // This only compares counts. The loop below compares the values of three attribute
            // types, in seed order.
            Assert.Equal(seedTenant.CaseAttributes.Count, tenant.CaseAttributeModels.Count);

            // Selection, file format and agency lists come from the selection values; the User
            // attribute's values from the tenant's users.
            foreach (var type in new[] { CaseAttributeType.Selection, CaseAttributeType.FileFormat, CaseAttributeType.AgencyName })
            {
                var attribute = tenant.CaseAttributeModels.Single(a => a.Type == type);
                // The seed attribute is found by the client model's Id, so each model is checked
                // against its own seed values.
                var expected = seedTenant.CaseAttributes.Single(a => a.Id == attribute.Id).Values.Select(v => v.Value);
                Assert.Equal(expected, attribute.Values.Select(v => v.Value));
            }
            var lead = tenant.CaseAttributeModels.Single(a => a.Type == CaseAttributeType.User);
            // Each value of the User attribute is expected as the user's name, a spaced hyphen and
            // the nickname, in seed user order.
            Assert.Equal(_fixture.Backend.Seed.Users.Select(u => $"{u.Name} - {u.Nickname}"), lead.Values.Select(v => v.Value));

            var settings = await client.GetCurrentUserSettings(CancellationToken.None);
            // The saved settings name this tenant as the case tenant. They also map its id to the
            // id, as text, of its only case profile view.
            Assert.Equal(tenant.Id, settings.FESettings.caseTenantId);
            var profile = tenant.GetCaseProfileView<CaseProfileView>().Single();
            Assert.Equal(profile.Id.ToString(), settings.FESettings.caseViewProfileStructure[tenant.Id]);
        }

        [Fact]
        public async Task TopLevelFiltersAndFolderPagesShowWhatTheUserMaySee()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            // A search that carries only the tenant returns the top-level documents.
            var top = await client.SearchDocuments<DocumentDownload>(new SearchDocumentsRequest { Tenant = tenant.Id }, CancellationToken.None);
            // The third case folder is not shared with Alice's group.
            Assert.Equal(["Case 2026-001", "Case 2026-002"], top.Select(d => d.Name));

            var clientAttribute = tenant.CaseAttributeModels.Single(a => a.DisplayName == "Client");
            var filtered = await client.SearchDocuments<DocumentDownload>(new SearchDocumentsRequest
            {
                Tenant = tenant.Id,
                AttributeFilters = { new CsiFilter { Attribute = clientAttribute.Id!.Value, Value1 = "northwind" } },
            }, CancellationToken.None);
            // Filtering the Client attribute by Value1 "northwind" leaves only the first case.
            Assert.Equal(["Case 2026-001"], filtered.Select(d => d.Name));

            var caseFolder = top[0];
            var all = await client.GetFolderContent<DocumentDownload>(caseFolder.Id, 0, 1000, CancellationToken.None);
            // The arguments 1 and 2 act as an offset and a count: the page must equal the full
            // listing with one item skipped and two taken. Requiring more than 3 items puts that
            // page inside the listing, not at its end.
            var page = await client.GetFolderContent<DocumentDownload>(caseFolder.Id, 1, 2, CancellationToken.None);
            Assert.True(all.Count > 3);
            Assert.Equal(all.Skip(1).Take(2).Select(d => d.Id.Id), page.Select(d => d.Id.Id));
        }

        [Fact]
        public async Task ErrorAnswersBecomeTheClientsExceptions()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            // A random Guid that no seeded document carries.
            var unknown = new Virtual_ID(Guid.NewGuid(), false);

            var missing = await Assert.ThrowsAsync<ApiResponseException>(() =>
                client.GetFolderContent<DocumentDownload>(unknown, 0, 10, CancellationToken.None));
            // An unknown folder surfaces as ApiResponseException carrying HTTP 404.
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

            // A 404 for the media token means no link, not an error.
            var unknownFile = new DocumentDownload { Id = unknown, Tenant = tenant.Id, Type = DocumentTypeEnum.file, Name = "clip.mp4" };
            Assert.Null(await client.GetDocumentMediaUrl(unknownFile, CancellationToken.None));

            var parent = new DocumentDownload { Id = unknown, Tenant = tenant.Id, Type = DocumentTypeEnum.folder };
            // Creating a document under a parent that does not exist raises
            // ApiValidationException, not the plain ApiResponseException.
            await Assert.ThrowsAsync<ApiValidationException>(() =>
                client.CreateDocumentAsync(null, tenant.Id, parent, "orphan", 0, CancellationToken.None));
        }
    }
}
