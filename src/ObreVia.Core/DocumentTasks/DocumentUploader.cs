/*
 * Uploads a local file or directory tree into a remote folder through two dataflow blocks. Folder
 * workers find or create each remote folder, post its local subdirectories back to the folder
 * block and send its files to the bounded file block. File workers skip any file whose name
 * already exists in the remote listing; otherwise they run an UploadTask through TasksManager and
 * wait for it. Remote listings are fetched through a loader keyed by this task's id, and workers
 * lock a listing while they read or add to it. A shared count of pending folders completes both
 * blocks when it reaches zero, and the final status comes from the token and the gathered result.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;
using ObreVia.Core.API.Utils;
using Newtonsoft.Json;

namespace ObreVia.Core.DocumentTasks;

public class DocumentUploader
{
    private ApiClient _apiClient;
    private Tenant _tenant;
    private CancellationToken _cancellationToken;

    public DocumentUploadedDelegate? DocumentUploadedCallBack { get; set; }

    private UploaderResult _uploaderResult = new UploaderResult();

    /// <summary>
    /// Gives this uploader's listing keys a prefix that no other instance shares.
    /// </summary>
    private Guid taskId = Guid.NewGuid();

    private ConcurrentBag<string> _cacheKeys = new ConcurrentBag<string>();
    private AsyncCacheLoader<string, List<DocumentDownload>> _folderContentLoaders = new AsyncCacheLoader<string, List<DocumentDownload>>();

    /// <summary>
    /// Records every key it returns, possibly the same one several times, so UploadToFolder can
    /// remove them all at the end.
    /// </summary>
    private string GetCacheKey(Virtual_ID folderId)
    {
        string key = $"{taskId}-fc-{folderId}";
        _cacheKeys.Add(key);
        return key;
    }

    /// <summary>
    /// Counts queued and running folders. It is raised before each folder post and lowered in
    /// UploadFolder's finally.
    /// </summary>
    private int _pendingFolders;
    
    private TaskStatuses _status = TaskStatuses.Pending;

    public TaskStatuses Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                ChangeStatusReport?.Invoke(_status);
            }
        }
    }

    public ChangeTaskStatusDelegate? ChangeStatusReport { get; set; }
    public ProcessedBytesReportDelegate? UploadedBytesReport { get; set; }


    private ActionBlock<UploadTaskDescription> fileUploadQueue;
    private ActionBlock<UploadTaskDescription> folderUploadQueue;

    public DocumentUploader(
        Tenant tenant,
        ApiClient apiClient,
        CancellationToken cancellationToken,
        int folderScanThreads = 3,
        int filesThreads = 10
    )
    {
        _apiClient = apiClient;
        _cancellationToken = cancellationToken;
        _tenant = tenant;

        // Caps waiting files at 20000. Folder workers use SendAsync, which waits for room, so a
        // large tree slows the directory walk rather than growing the queue without limit.
        fileUploadQueue = new ActionBlock<UploadTaskDescription>(
            UploadFile
            , new ExecutionDataflowBlockOptions()
            {
                MaxDegreeOfParallelism = filesThreads,
                BoundedCapacity = 20000,
                CancellationToken = cancellationToken,
            }
        );

        folderUploadQueue = new ActionBlock<UploadTaskDescription>(
            UploadFolder,
            new ExecutionDataflowBlockOptions()
            {
                MaxDegreeOfParallelism = folderScanThreads,
                CancellationToken = cancellationToken,
            }
        );
    }


    public async Task<UploaderResult> UploadToFolder(IDocumentDownload targetFolder, string srcPath)
    {
        try
        {
            // A missing, virtual or file target stops here with an error, before any status report
            // or queue work.
            if (targetFolder == null || targetFolder.IsVirtual || targetFolder.Type == DocumentTypeEnum.file)
            {
                _uploaderResult.Errors.Add("Target folder error");
                return _uploaderResult;
            }


            // Invoked directly because _status already starts as Pending, so the setter would not
            // report it.
            ChangeStatusReport?.Invoke(TaskStatuses.Pending);

            if (Directory.Exists(srcPath))
            {
                // Raised before the post, so the root worker's decrement completes both blocks
                // only when no other folder is outstanding.
                Interlocked.Increment(ref _pendingFolders);
                
                folderUploadQueue.Post(new UploadTaskDescription
                {
                    Tenant = _tenant,
                    ParentFolder = targetFolder,
                    SrcFullPath = srcPath,
                    IsFolder = true,
                    BytesProcessed = BytesProcessed
                });
            }
            else
            {
                // A single file needs no folder count: it goes into the empty block, and both
                // blocks are completed at once so their Completion ends after it runs.
                fileUploadQueue.Post(new UploadTaskDescription
                {
                    Tenant = _tenant,
                    ParentFolder = targetFolder,
                    SrcFullPath = srcPath,
                    IsFolder = false,
                    BytesProcessed = BytesProcessed
                });

                // if top object is file
                folderUploadQueue.Complete();
                fileUploadQueue.Complete();
            }

            await folderUploadQueue.Completion;
            await fileUploadQueue.Completion;
        }
        catch (Exception e)
        {
            //ignore
        }
        finally
        {
            // Key removal runs on a background task that is not awaited, so the result can return
            // before the keys are gone; it also runs after the early return above.
            Task.Run(() =>
            {
                foreach (var item in _cacheKeys)
                {
                    MemoryCacheService.Remove(item);
                }
            });
        }

        // Cancellation outranks errors, and errors outrank Info entries.
        if (_cancellationToken.IsCancellationRequested)
        {
            Status = TaskStatuses.Canceled;
        }
        else
        if (!_uploaderResult.Success)
        {
            Status = TaskStatuses.Fail;
        }
        else if (!_uploaderResult.Info.IsEmpty)
        {
            Status = TaskStatuses.CompleteWithIssues;
        }
        else
        {
            Status = TaskStatuses.Complete;
        }

        _uploaderResult.Status = Status;


        return _uploaderResult;
    }

    private async Task UploadFile(UploadTaskDescription uploadTaskDescription)
    {
        try
        {
            this._cancellationToken.ThrowIfCancellationRequested();
            string name = Path.GetFileName(uploadTaskDescription.SrcFullPath);
            List<DocumentDownload> itemsInFolder = new List<DocumentDownload>();
            // first get info is the file remote exists
            if (!uploadTaskDescription.ParentHasBeenJustCreated)
            {
                // When the parent was created during this run it holds nothing, so the listing
                // call is skipped and itemsInFolder stays a local empty list.
                itemsInFolder = await GetFolderContent(uploadTaskDescription.ParentFolder.Id);
                DocumentDownload? searchedFile;
                // The listing is cached and shared by the workers of this task, which add to it,
                // so each read and add holds its lock.
                lock (itemsInFolder)
                {
                    // Files match by name, ignoring case; size and content are not compared, so an
                    // existing file of that name is never replaced.
                    searchedFile = itemsInFolder.FirstOrDefault(
                        a =>
                            (a.Type == DocumentTypeEnum.file) &&
                            a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    );
                }

                if (searchedFile != null)
                {
                    // A skipped file still counts its size as processed, so progress covers the
                    // whole source.
                    BytesProcessed((ulong)(searchedFile.Size ?? 0));
                    return;
                }
            }

            if (Status != TaskStatuses.InProgress)
            {
                Status = TaskStatuses.InProgress;
            }

            _cancellationToken.ThrowIfCancellationRequested(); //*Check for cancel

            // UploadTask gets the same description object whose Result is read once the wait
            // returns.
            var uploadTask = TasksManager.PostTask(new UploadTask(uploadTaskDescription, this._apiClient, _cancellationToken));

            uploadTask.CompletionWaitHandler.Wait(_cancellationToken);

            // Adding the new item to the listing lets later lookups in this listing see it.
            if (uploadTaskDescription.Result != null)
            {
                lock (itemsInFolder)
                {
                    itemsInFolder.Add(uploadTaskDescription.Result);
                }
                DocumentUploadedCallBack?.Invoke(uploadTaskDescription.ParentFolder, uploadTaskDescription.Result);
            }

            if (!uploadTask.Success)
            {
                _uploaderResult.Errors.Add(uploadTaskDescription.SrcFullPath);
            }

            await Task.CompletedTask;
        }
        catch (Exception x)
        {
            _uploaderResult.Errors.Add("Download exception " + uploadTaskDescription.SrcFullPath + ": " + x.Message);
        }
    }

    private void BytesProcessed(ulong processed)
    {
        // Passes each amount on unchanged, unlike the downloader's running total: a skipped
        // 500-byte file reports 500.
        UploadedBytesReport?.Invoke(processed);
    }

    private async Task UploadFolder(UploadTaskDescription uploadTaskDescription)
    {
        try
        {
            // Returns with no work, but the finally still lowers the pending count.
            if (uploadTaskDescription.ParentFolder == null)
                return;

            if (Status != TaskStatuses.InProgress)
            {
                Status = TaskStatuses.InProgress;
            }

            _cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Symlinks and junctions are not followed, and the skip goes to Info, so the run
                // ends as CompleteWithIssues. If the attributes can't be read, the folder is
                // processed as usual.
                if ((new DirectoryInfo(uploadTaskDescription.SrcFullPath).Attributes
                     & FileAttributes.ReparsePoint) != 0)
                {
                    _uploaderResult.Info.Add("Skipped symlink/junction: " + uploadTaskDescription.SrcFullPath);
                    return;
                }
            }
            catch
            {
            }

            DocumentDownload? currentFolder = null;
            bool uploadToFolder = false;
            bool justCreated = false;
            string name = Path.GetFileName(uploadTaskDescription.SrcFullPath);
            List<DocumentDownload> remoteFilesAndFolders  = new List<DocumentDownload>();
            // Children of a folder created during this run skip the listing, since that folder
            // holds nothing yet.
            if (!uploadTaskDescription.ParentHasBeenJustCreated)
            {
                // Getting info about remote content
                remoteFilesAndFolders = await GetFolderContent(uploadTaskDescription.ParentFolder.Id);
 
                lock (remoteFilesAndFolders)
                {
                    // Folders match by name, ignoring case.
                    currentFolder = remoteFilesAndFolders.FirstOrDefault(
                        (a) => a.Type == DocumentTypeEnum.folder &&
                               a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                }
            }

            // create a folder
            if (currentFolder == null)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                // check access to create folders
                if (!await CanUploadToFolder(uploadTaskDescription.ParentFolder))
                {
                    _uploaderResult.Info.Add(uploadTaskDescription.SrcFullPath);
                    return;
                }

                // The same UploadTask creates folders: the description has IsFolder set, and its
                // Result becomes the new remote folder.
                var uploadFolderTask = TasksManager.PostTask(new UploadTask(uploadTaskDescription, this._apiClient, _cancellationToken));

                uploadFolderTask.CompletionWaitHandler.Wait(_cancellationToken);

                // A failed creation throws into the catch below, so the folder counts as an error
                // and nothing under it is walked.
                if (!uploadFolderTask.Success || uploadTaskDescription.Result == null)
                {
                    throw new Exception("Upload failed");
                }

                lock (remoteFilesAndFolders)
                {
                    remoteFilesAndFolders.Add(uploadTaskDescription.Result);
                }
                DocumentUploadedCallBack?.Invoke(uploadTaskDescription.ParentFolder, uploadTaskDescription.Result);

                currentFolder = uploadTaskDescription.Result;

                justCreated = true;
                uploadToFolder = true;
            }
            else
            {
                // For an existing folder, this right decides only whether files are sent;
                // subfolders are walked either way.
                uploadToFolder = await CanUploadToFolder(currentFolder);
            }

            // first post subfolders so they are processed without delay
            string[] localFolders;
            // A folder that can't be listed is recorded as an error, and the walk continues with
            // no subfolders.
            try { localFolders = Directory.GetDirectories(uploadTaskDescription.SrcFullPath); }
            catch (Exception e)
            {
                _uploaderResult.Errors.Add($"Cannot list folders in {uploadTaskDescription.SrcFullPath}: {e.Message}");
                localFolders = Array.Empty<string>();
            }

            foreach (var folder in localFolders)
            {
                // Raised before each post, so this folder's own decrement can't bring the count to
                // zero while a child is still queued.
                Interlocked.Increment(ref _pendingFolders);
                folderUploadQueue.Post(new UploadTaskDescription()
                {
                    IsFolder = true,
                    ParentFolder = currentFolder,
                    SrcFullPath = folder,
                    ParentHasBeenJustCreated = justCreated,
                    Tenant = _tenant,
                    BytesProcessed = BytesProcessed
                });
            }

            if (uploadToFolder)
            {
                string[] localFiles;
                try { localFiles = Directory.GetFiles(uploadTaskDescription.SrcFullPath); }
                catch (Exception e)
                {
                    _uploaderResult.Errors.Add($"Cannot list files in {uploadTaskDescription.SrcFullPath}: {e.Message}");
                    localFiles = Array.Empty<string>();
                }

                foreach (var file in localFiles)
                {
                    // Files with this extension are left out; the check is ordinal, so the same
                    // extension in other casing is uploaded.
                    if (Path.GetExtension(file).Equals(".df_unconfirmed"))
                    {
                        continue;
                    }

                    // Waits while the file block holds 20000 items, and throws into the catch if
                    // the token is cancelled meanwhile.
                    await fileUploadQueue.SendAsync(
                        new UploadTaskDescription()
                        {
                            Tenant = _tenant,
                            IsFolder = false,
                            ParentFolder = currentFolder,
                            SrcFullPath = file,
                            ParentHasBeenJustCreated = justCreated,
                            BytesProcessed = BytesProcessed
                        }, this._cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                // An existing folder without the upload right keeps the files out; it is reported
                // as a refused new folder is, so the task doesn't end as complete.
                _uploaderResult.Info.Add(uploadTaskDescription.SrcFullPath);
            }
        }
        catch (Exception x)
        {
            _uploaderResult.Errors.Add("Folder exception: " + x.Message);
        }
        finally
        {
            // The last folder to finish completes both blocks; by then every folder's sends have
            // been accepted, so no file is turned away.
            if (Interlocked.Decrement(ref _pendingFolders) == 0)
            {
                folderUploadQueue.Complete();
                fileUploadQueue.Complete();
            }
        }
    }


    /// <summary>
    /// A virtual folder is refused even for its owner. Otherwise access needs ownership, or any
    /// sharing entry whose role has CanUploadToFolder for one of the user's groups in the folder's
    /// tenant.
    /// </summary>
    private async Task<bool> CanUploadToFolder(IDocumentDownload folder)
    {
        var folderId = folder.Id;

        var myGroups = await _apiClient.GetMyUserGroupsForTenant(folder.Tenant, _cancellationToken);
        bool canPerformOperation =
            !folderId.IsVirtual &&
            (_apiClient.IsCurrentUser(folder.Owner) ||
             folder.SharedPermissions.Any(sp =>
                 DocumentUserRoleService.GetDocumentUserRole(sp.DocumentUserRole).CanUploadToFolder &&
                 myGroups.Any(mg => mg.Id == sp.UserGroup)
             ));
        return canPerformOperation;
    }

    private async Task<List<DocumentDownload>> GetFolderContent(Virtual_ID folderId)
    {
        string internalCacheKey = GetCacheKey(folderId);
        // The loader pages with the offset advancing by the count returned, until a page holds
        // fewer than 1000 items; exactly 1000 items need a second, empty request.
        return await this._folderContentLoaders.GetAsync(
            async cancellation =>
            {
                List<DocumentDownload> result = new List<DocumentDownload>();
                int skip = 0;
                int top = 1000;

                List<DocumentDownload> downloads = new List<DocumentDownload>();
                do
                {
                    downloads.Clear();
                    downloads = await _apiClient.GetFolderContent<DocumentDownload>(folderId, skip, top, cancellation)
                        .ConfigureAwait(false);
                    result.AddRange(downloads);
                    skip += downloads.Count;
                } while (downloads.Count >= top);


                return result;
            }, internalCacheKey, 5, _cancellationToken
        );
    }

    /// <summary>
    /// One description per folder or file. Result is read after its UploadTask finishes, and a
    /// non-null value is added to the parent's listing.
    /// </summary>
    public class UploadTaskDescription
    {
        public Tenant Tenant { get; set; }
        public IDocumentDownload? ParentFolder { get; set; }
        public string SrcFullPath { get; set; }
        public bool IsFolder { get; set; }
        public bool ParentHasBeenJustCreated { get; set; }
        public DocumentDownload? Result { get; set; }
        public Action<ulong>? BytesProcessed { get; set; }
    }

    /// <summary>
    /// Success holds only while Errors is empty; any Info entry turns an otherwise clean run into
    /// CompleteWithIssues.
    /// </summary>
    public class UploaderResult : IDocumentWorkerResult
    {
        public bool Success => Errors.IsEmpty;
        public ConcurrentBag<string> Errors { get; set; } = new ConcurrentBag<string>();
        public ConcurrentBag<string> Info { get; set; } = new ConcurrentBag<string>();
        public TaskStatuses Status { get; set; }
    }
}
