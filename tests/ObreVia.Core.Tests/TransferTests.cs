/*
 * Moves files through DocumentUploader, DocumentDownloader and DecryptedDocumentStream against the
 * fixture server and compares the bytes with what was written locally or seeded. The tests cover
 * repeat uploads that add nothing, view-only folders that end CompleteWithIssues, resuming from a
 * .df_unconfirmed temp file, a size mismatch ending in Fail, seeking across chunk boundaries, and
 * the media link. Each test signs in afresh and works in its own folders from NewTempFolder, which
 * the fixture deletes when it is disposed.
 */
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Results;
using ObreVia.Core.DocumentTasks;

namespace ObreVia.Core.Tests
{
    [Collection("backend")]
    public class TransferTests
    {
        private const string CaseFolder = "Case 2026-001";
        private const string ViewOnlyFolder = "Case 2026-002";
        /// <summary>
        /// 10 MiB. The sizes below are built around it: 2 * FileChunkSize + 1, FileChunkSize + 4096
        /// and FileChunkSize - 5.
        /// </summary>
        private const int FileChunkSize = 10485760;
        private readonly BackendFixture _fixture;

        public TransferTests(BackendFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Compares two trees by their sorted relative file paths, so listing order does not
        /// matter, and then by each file's bytes. Only files are listed, so an empty folder on
        /// either side goes unchecked.
        /// </summary>
        private static void AssertSameTree(string expected, string actual)
        {
            var expectedFiles = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(expected, f)).Order().ToList();
            var actualFiles = Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(actual, f)).Order().ToList();
            Assert.Equal(expectedFiles, actualFiles);
            foreach (var file in expectedFiles)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(expected, file)), File.ReadAllBytes(Path.Combine(actual, file)));
            }
        }

        [Fact]
        public async Task FolderTreeUploadsOnceAndNotIntoAViewOnlyFolder()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            // The random suffix keeps the folder name unique, so the first upload creates a new
            // folder under the case and does not meet one left by an earlier run.
            var source = Path.Combine(BackendFixture.NewTempFolder(), "Upload " + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            // One byte past two file chunks, where a chunk count worked out in float precision
            // came out one short.
            var big = new byte[2 * FileChunkSize + 1];
            Random.Shared.NextBytes(big);
            File.WriteAllBytes(Path.Combine(source, "big.bin"), big);
            File.WriteAllText(Path.Combine(source, "sub", "note.txt"), "uploaded note");

            var caseFolder = await BackendFixture.TopLevelAsync(client, tenant, CaseFolder);
            var uploaded = await new DocumentUploader(tenant, client, CancellationToken.None).UploadToFolder(caseFolder, source);
            Assert.Equal(TaskStatuses.Complete, uploaded.Status);

            // The uploaded folder is found under the case by the local folder's name.
            var remote = await BackendFixture.ChildAsync(client, caseFolder, Path.GetFileName(source));
            var target = BackendFixture.NewTempFolder();
            var back = await new DocumentDownloader(client, remote, CancellationToken.None).DownloadAsync(target);
            Assert.Equal(TaskStatuses.Complete, back.Status);
            // DownloadAsync places the folder under the target by its remote name, with the sub
            // folder and note inside.
            AssertSameTree(source, Path.Combine(target, remote.Name));
            // The image viewer's stream reads by chunk number, so the last byte must stand in its
            // own chunk.
            using var stream = new DecryptedDocumentStream(await BackendFixture.ChildAsync(client, remote, "big.bin"), client);
            // Seeking -1 from the end lands on the last byte, which is alone in the third chunk of
            // a file of 2 * 10485760 + 1 bytes.
            stream.Seek(-1, SeekOrigin.End);
            Assert.Equal(big[^1], stream.ReadByte());

            // The server's document count is taken before the second upload. The second run must
            // end Complete while adding no document.
            var documents = _fixture.Backend.Documents.Count;
            var again = await new DocumentUploader(tenant, client, CancellationToken.None).UploadToFolder(caseFolder, source);
            Assert.Equal(TaskStatuses.Complete, again.Status);
            Assert.Equal(documents, _fixture.Backend.Documents.Count);

            var viewOnly = await BackendFixture.TopLevelAsync(client, tenant, ViewOnlyFolder);
            var refused = await new DocumentUploader(tenant, client, CancellationToken.None).UploadToFolder(viewOnly, source);
            // Uploading into the view-only folder ends CompleteWithIssues, names the source path
            // in Info and creates nothing.
            Assert.Equal(TaskStatuses.CompleteWithIssues, refused.Status);
            Assert.Contains(source, refused.Info);
            Assert.Equal(documents, _fixture.Backend.Documents.Count);

            // A folder of the same name already there, view only, keeps the files out and says so.
            var reports = Path.Combine(BackendFixture.NewTempFolder(), "Reports");
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, "report.txt"), "report");
            var kept = await new DocumentUploader(tenant, client, CancellationToken.None).UploadToFolder(viewOnly, reports);
            Assert.Equal(TaskStatuses.CompleteWithIssues, kept.Status);
            Assert.Equal(documents, _fixture.Backend.Documents.Count);
        }

        [Fact]
        public async Task DownloadsBringFoldersAndFilesBackByteForByte()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            var caseFolder = await BackendFixture.TopLevelAsync(client, tenant, CaseFolder);
            var target = BackendFixture.NewTempFolder();
            // The whole case folder comes down under the target in a folder of its own name, and
            // the nested Evidence folder comes down as a subfolder.
            var result = await new DocumentDownloader(client, caseFolder, CancellationToken.None).DownloadAsync(target);
            Assert.Equal(TaskStatuses.Complete, result.Status);
            var local = Path.Combine(target, CaseFolder);
            // tip-off.txt was submitted anonymously and opens with the tenant's anonymous key.
            foreach (var name in new[] { "scan-archive.bin", "photo.png", "interview.mp4", "tip-off.txt" })
            {
                Assert.Equal(_fixture.SeedContent(name), File.ReadAllBytes(Path.Combine(local, name)));
            }
            Assert.Equal(_fixture.SeedContent("notes.txt"), File.ReadAllBytes(Path.Combine(local, "Evidence", "notes.txt")));

            var single = await BackendFixture.ChildAsync(client, caseFolder, "photo.png");
            var singleTarget = BackendFixture.NewTempFolder();
            // A single file lands directly in the target under its own name, with no parent
            // folder.
            Assert.Equal(TaskStatuses.Complete, (await new DocumentDownloader(client, single, CancellationToken.None).DownloadAsync(singleTarget)).Status);
            Assert.Equal(_fixture.SeedContent("photo.png"), File.ReadAllBytes(Path.Combine(singleTarget, "photo.png")));

            var viewOnly = await BackendFixture.TopLevelAsync(client, tenant, ViewOnlyFolder);
            // This reuses the earlier target. The view-only case ends CompleteWithIssues, and its
            // summary.txt is not written.
            var refused = await new DocumentDownloader(client, viewOnly, CancellationToken.None).DownloadAsync(target);
            Assert.Equal(TaskStatuses.CompleteWithIssues, refused.Status);
            Assert.False(File.Exists(Path.Combine(target, ViewOnlyFolder, "summary.txt")));
        }

        [Fact]
        public async Task PartialDownloadIsResumedWhereItStopped()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            var caseFolder = await BackendFixture.TopLevelAsync(client, tenant, CaseFolder);
            // A temp file holding every chunk of a file of whole chunks, as when a run stopped
            // before the move, is moved into place. This comes first, while no resume below has
            // filled the cache that the resume warm-up goes through.
            var whole = new byte[FileChunkSize];
            Random.Shared.NextBytes(whole);
            var source = Path.Combine(BackendFixture.NewTempFolder(), $"whole-{Guid.NewGuid():N}.bin");
            File.WriteAllBytes(source, whole);
            // UploadToFolder takes a file path here, not a folder, and uploads that one file.
            Assert.Equal(TaskStatuses.Complete, (await new DocumentUploader(tenant, client, CancellationToken.None).UploadToFolder(caseFolder, source)).Status);
            var uploaded = await BackendFixture.ChildAsync(client, caseFolder, Path.GetFileName(source));
            var wholeTarget = BackendFixture.NewTempFolder();
            // The temp file is named from uploaded.PhysicalDocument plus ".df_unconfirmed" and
            // already holds the full content, so the downloader finds every chunk present.
            File.WriteAllBytes(Path.Combine(wholeTarget, $"{uploaded.PhysicalDocument}.df_unconfirmed"), whole);
            Assert.Equal(TaskStatuses.Complete, (await new DocumentDownloader(client, uploaded, CancellationToken.None).DownloadAsync(wholeTarget)).Status);
            Assert.Equal(whole, File.ReadAllBytes(Path.Combine(wholeTarget, uploaded.Name)));

            var big = await BackendFixture.ChildAsync(client, caseFolder, "scan-archive.bin");
            var original = _fixture.SeedContent("scan-archive.bin");
            var target = BackendFixture.NewTempFolder();
            // Past the first 10 MiB file chunk, so the download starts again inside the second. The
            // zeroed prefix differs from the original, so only an appending download keeps it.
            var partial = Path.Combine(target, $"{big.PhysicalDocument}.df_unconfirmed");
            // The range takes the first chunk plus 4096 bytes of the second, 10489856 bytes in
            // all, so the seeded scan-archive.bin must be longer than that.
            var onDisk = original[..(FileChunkSize + 4096)];
            Array.Clear(onDisk, 0, 4096);
            File.WriteAllBytes(partial, onDisk);

            var result = await new DocumentDownloader(client, big, CancellationToken.None).DownloadAsync(target);
            Assert.Equal(TaskStatuses.Complete, result.Status);
            var finished = File.ReadAllBytes(Path.Combine(target, big.Name));
            // Zeros at the front show the existing bytes were kept. The matching remainder shows
            // that what was fetched after them lines up with the original.
            Assert.Equal(new byte[4096], finished[..4096]);
            Assert.Equal(original[4096..], finished[4096..]);

            // Content that comes out another size than recorded fails and leaves no temp file,
            // whose bytes a later run would take as finished chunks.
            big.Size += 1;
            var misSizedTarget = BackendFixture.NewTempFolder();
            Assert.Equal(TaskStatuses.Fail, (await new DocumentDownloader(client, big, CancellationToken.None).DownloadAsync(misSizedTarget)).Status);
            // The target is checked at its top level, where both the temp file and the finished
            // file would be.
            Assert.Empty(Directory.GetFiles(misSizedTarget));
        }

        [Fact]
        public async Task DecryptedStreamSeeksAndReadsAcrossChunks()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            var caseFolder = await BackendFixture.TopLevelAsync(client, tenant, CaseFolder);
            var big = await BackendFixture.ChildAsync(client, caseFolder, "scan-archive.bin");
            var original = _fixture.SeedContent("scan-archive.bin");

            using var stream = new DecryptedDocumentStream(big, client);
            // BitmapDecoder decodes in place only a stream that says it can seek.
            Assert.True(stream.CanSeek);
            // Length is the plain content length, equal to the seeded byte count.
            Assert.Equal(original.Length, stream.Length);
            // Starts 5 bytes before the first chunk boundary, so a 10-byte read takes 5 bytes from
            // each of the first two chunks.
            stream.Seek(FileChunkSize - 5, SeekOrigin.Begin);
            var acrossBoundary = new byte[10];
            stream.ReadExactly(acrossBoundary);
            Assert.Equal(original[(FileChunkSize - 5)..(FileChunkSize + 5)], acrossBoundary);

            // Going back to position 0 and copying to the end must reproduce the whole file.
            stream.Position = 0;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            Assert.Equal(original, copy.ToArray());
        }

        [Fact]
        public async Task MediaLinkServesTheVideo()
        {
            var (client, tenant) = await _fixture.SignInAsync();
            var caseFolder = await BackendFixture.TopLevelAsync(client, tenant, CaseFolder);
            var video = await BackendFixture.ChildAsync(client, caseFolder, "interview.mp4");

            // The link is fetched with a bare HttpClient that carries none of the ApiClient's
            // cookies. It must serve exactly the seeded video bytes.
            var url = await client.GetDocumentMediaUrl(video, CancellationToken.None);
            using var http = new HttpClient();
            Assert.Equal(_fixture.SeedContent("interview.mp4"), await http.GetByteArrayAsync(url));
        }
    }
}
