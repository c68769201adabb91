/*
 * Downloads a remote file or folder tree into a local folder through two dataflow blocks. Folder
 * workers list each remote folder page by page, post its subfolders back to the folder block and
 * post its files to the file block. File workers hand each file to TasksManager as a DownloadTask
 * and wait for it to finish. A shared count of queued and running folders decides when both blocks
 * are completed, so the awaits in DownloadAsync return once every queued file has drained. Errors
 * and refused folders gather in one DownloaderResult, and the final status is derived from it.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Results;


namespace ObreVia.Core.DocumentTasks;

public class DocumentDownloader
{
    public ChangeTaskStatusDelegate? ChangeStatusReport { get; set; }
    public ProcessedBytesReportDelegate? DownloadBytesReport { get; set; }
    public CalculatingCompleteDelegate? CalculatingCompleteReport { get; set; }
    private CancellationToken cancellationToken;

    private DownloaderResult _downloadedResult = new DownloaderResult();
    private IDocumentDownload _document;
    private ApiClient _apiClient;

    /// <summary>
    /// Counts folders that have been posted but not yet finished. It is raised before every post to
    /// the folder block and lowered in DownloadFolder's finally, so zero means no folder work is
    /// queued or running.
    /// </summary>
    private int _pendingFolders;
    private int _pendingFiles;
    /// <summary>
    /// Rises once for each file item a worker finishes, whether it failed or not.
    /// </summary>
    private int _downloadedFiles;

    /// <summary>
    /// Sums the sizes of the files queued so far and is reported once, when no more files can be
    /// queued.
    /// </summary>
    private ulong _totalBytes;
    /// <summary>
    /// Running total of the bytes written by all file workers.
    /// </summary>
    private ulong _downloadedBytes;

    private TaskStatuses _status = TaskStatuses.Pending;

    public TaskStatuses Status
    {
        get => _status;
        set
        {
            // Reports only real changes, so once InProgress is set, workers that check and set it
            // don't raise the callback again.
            if (_status != value)
            {
                _status = value;
                ChangeStatusReport?.Invoke(_status);
            }
        }
    }


    private ActionBlock<DownloadTaskDescription> fileDownloadQueue;
    private ActionBlock<DownloadFolderTaskDescription> folderRequestsQueue;

    public DocumentDownloader(
        ApiClient apiClient,
        IDocumentDownload documentDownload,
        CancellationToken cancellationToken,
        int fileDownloadThreads = 10,
        int folderScanThreads = 3
    )
    {
        _apiClient = apiClient;
        _document = documentDownload;

        // Both blocks share the caller's token. Cancelling it ends their Completion as canceled,
        // so the awaits in DownloadAsync throw and the catch there takes over.
        fileDownloadQueue = new ActionBlock<DownloadTaskDescription>(
            DownloadFile
            , new ExecutionDataflowBlockOptions()
            {
                MaxDegreeOfParallelism = fileDownloadThreads,
                CancellationToken = cancellationToken,
            }
        );

        folderRequestsQueue = new ActionBlock<DownloadFolderTaskDescription>(
            DownloadFolder,
            new ExecutionDataflowBlockOptions()
            {
                MaxDegreeOfParallelism = folderScanThreads,
                CancellationToken = cancellationToken,
            }
        );

        this.cancellationToken = cancellationToken;
    }


    public async Task<DownloaderResult> DownloadAsync(string targetFolder)
    {
        try
        {
            // Example: target "/data" and name "../etc" resolve to "/etc", which IsInside refuses,
            // so nothing is queued and the task fails at once.
            string fullFilePath = System.IO.Path.Combine(targetFolder, _document.Name);
            if (!IsInside(targetFolder, fullFilePath))
            {
                _downloadedResult.Errors.Add(fullFilePath);
                _downloadedResult.Status = Status = TaskStatuses.Fail;
                return _downloadedResult;
            }

            // Invoked directly because _status already starts as Pending, so the setter would not
            // report it.
            ChangeStatusReport?.Invoke(TaskStatuses.Pending);

            if (_document.Type == DocumentTypeEnum.folder)
            {
                // Raised before the post: if the root folder has no subfolders, its worker drops
                // the count from one to zero and completes both blocks.
                Interlocked.Increment(ref _pendingFolders);

                folderRequestsQueue.Post(new DownloadFolderTaskDescription
                {
                    Folder = _document,
                    FullPath = fullFilePath,
                });
            }
            else
            {
                Interlocked.Increment(ref _pendingFiles);
                // With a single file the total is its size, or zero when the size is unknown.
                _totalBytes = (ulong)(_document.Size ?? 0);

                fileDownloadQueue.Post(new DownloadTaskDescription
                {
                    Document = _document,
                    FullPath = fullFilePath,
                    DownloadBytesReportAction = (wrote) =>
                    {
                        BytesWroteReport(wrote);
                    },
                    TaskStartedAction = () => TaskStarted()
                });

                // if top object is file
                folderRequestsQueue.Complete();
                // No folder work will follow, so both blocks are completed right away; the file
                // block still runs the item already posted before its Completion ends.
                fileDownloadQueue.Complete();
                // The total is already final here, since no other file can be queued.
                CalculatingComplete();
            }


            // The file block is completed only by the last folder worker, so its Completion waits
            // for every file the folders queued.
            await folderRequestsQueue.Completion;
            await fileDownloadQueue.Completion;
        }
        catch (Exception e)
        {
            // ignore
        }


        // Cancellation outranks errors, and errors outrank Info entries, so a canceled run reports
        // Canceled even when its interrupted file waits added errors.
        if (cancellationToken.IsCancellationRequested)
        {
            Status = TaskStatuses.Canceled;
        }
        else
        if (!_downloadedResult.Success)
        {
            Status = TaskStatuses.Fail;
        }
        else if (!_downloadedResult.Info.IsEmpty)
        {
            Status = TaskStatuses.CompleteWithIssues;
        }
        else
        {
            Status = TaskStatuses.Complete;
        }

        _downloadedResult.Status = Status;


        return _downloadedResult;
    }

    private void TaskStarted()
    {
        return;
    }

    /// <summary>
    /// Interlocked.Add returns the new sum, so the callback gets the running total across all
    /// files, not the amount just written; writes of 4096 and then 1000 bytes report 4096 and then
    /// 5096.
    /// </summary>
    private void BytesWroteReport(ulong bytesWroteToFile)
    {
        ulong total = Interlocked.Add(ref _downloadedBytes, bytesWroteToFile); //*Thread safety to my thinking
        DownloadBytesReport?.Invoke(total);
    }

    private async Task DownloadFile(DownloadTaskDescription downloadTaskDescription)
    {
        try
        {
            if (Status != TaskStatuses.InProgress)
            {
                Status = TaskStatuses.InProgress;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // This worker blocks its thread until the task signals CompletionWaitHandler, so up to
            // fileDownloadThreads threads can sit waiting here at once.
            IDocumentTask downloadTask = TasksManager.PostTask(new DownloadTask(downloadTaskDescription, this._apiClient, cancellationToken));

            // Cancellation during the wait throws OperationCanceledException, which the catch
            // records as an error for this file.
            downloadTask.CompletionWaitHandler.Wait(cancellationToken);

            if (!downloadTask.Success)
            {
                _downloadedResult.Errors.Add(downloadTaskDescription.FullPath);
            }

            await Task.CompletedTask;
        }
        catch (Exception x)
        {
            _downloadedResult.Errors.Add($"Download exception {downloadTaskDescription.Document.Id}: {x.Message}");
        }
        finally
        {
            Interlocked.Increment(ref _downloadedFiles);
        }
    }

    private async Task DownloadFolder(DownloadFolderTaskDescription downloadTaskDescription)
    {
        try
        {
            if (Status != TaskStatuses.InProgress)
            {
                Status = TaskStatuses.InProgress;
            }

            // Access is granted when the current user owns the folder, or when any sharing entry
            // gives a role with CanDownload to one of the user's groups in the folder's tenant.
            var myGroups = await _apiClient.GetMyUserGroupsForTenant(downloadTaskDescription.Folder.Tenant, cancellationToken);
            bool canDownloadFolder =
                _apiClient.IsCurrentUser(downloadTaskDescription.Folder.Owner) ||
                downloadTaskDescription.Folder.SharedPermissions.Any(sp =>
                    DocumentUserRoleService.GetDocumentUserRole(sp.DocumentUserRole).CanDownload &&
                    myGroups.Any(mg => mg.Id == sp.UserGroup));
            // A folder without access goes to Info, not Errors, and its listing is still walked.
            // Its subfolders are queued and each is checked on its own permissions, while its
            // files and local directory are skipped.
            if (!canDownloadFolder)
            {
                _downloadedResult.Info.Add(downloadTaskDescription.FullPath);
            }

            cancellationToken.ThrowIfCancellationRequested();

            int skip = 0;
            int top = 1000;

            List<DocumentDownload> remoteFilesAndFolders = new List<DocumentDownload>();
            List<DocumentDownload> downloads = new List<DocumentDownload>();
            // The offset advances by the count returned until a page holds fewer than 1000
            // entries: 2500 entries take pages of 1000, 1000 and 500, and exactly 1000 entries
            // need a second, empty request.
            do
            {
                downloads.Clear();

                downloads = await _apiClient.GetFolderContent<DocumentDownload>(downloadTaskDescription.Folder.Id, skip, top, cancellationToken);
                skip += downloads.Count;

                remoteFilesAndFolders.AddRange(downloads);
            } while (downloads.Count >= top);


            // Created only when the folder may be downloaded, and before any of its files is
            // queued.
            if (!Directory.Exists(downloadTaskDescription.FullPath) & canDownloadFolder)
            {
                Directory.CreateDirectory(downloadTaskDescription.FullPath);
            }

            // Drops a repeated combined path within this listing; the set compares ordinally, so
            // names that differ only in case both pass.
            var seenFilePaths = new HashSet<string>();
            foreach (DocumentDownload remoteFileOrFolder in remoteFilesAndFolders)
            {
                // Pauses 100 ms per entry on the worker thread, so a listing of 600 entries takes
                // at least a minute to walk.
                Task.Delay(100).Wait();
                cancellationToken.ThrowIfCancellationRequested();

                string newFullPath = System.IO.Path.Combine(downloadTaskDescription.FullPath, remoteFileOrFolder.Name);
                // A name such as "../x" fails this check and goes to Errors, while the remaining
                // entries are still processed.
                if (!IsInside(downloadTaskDescription.FullPath, newFullPath))
                {
                    _downloadedResult.Errors.Add(newFullPath);
                    continue;
                }

                if (remoteFileOrFolder.Type == DocumentTypeEnum.folder)
                {
                    // Raised before the post and before this folder's own decrement, so the count
                    // cannot reach zero while a child is still queued.
                    Interlocked.Increment(ref _pendingFolders);
                    folderRequestsQueue.Post(new DownloadFolderTaskDescription
                    {
                        Folder = remoteFileOrFolder,
                        FullPath = newFullPath
                    });
                }
                else
                {
                    // Now downloading just a file, not folder it is in directory
                    if (canDownloadFolder && seenFilePaths.Add(newFullPath))
                    {
                        Interlocked.Add(ref _totalBytes, (ulong)(remoteFileOrFolder?.Size ?? 0));

                        Interlocked.Increment(ref _pendingFiles);
                        fileDownloadQueue.Post(new DownloadTaskDescription
                        {
                            Document = remoteFileOrFolder,
                            FullPath = newFullPath,
                            DownloadBytesReportAction = BytesWroteReport,
                            TaskStartedAction = TaskStarted
                        });
                    }
                }
            }
        }
        catch (Exception x)
        {
            _downloadedResult.Errors.Add($"Folder exception {downloadTaskDescription.Folder.Id}: {x.Message}");
        }
        finally
        {
            // Example: a root with two subfolders raises the count to 1, then to 3 while posting.
            // The root ends at 2, each subfolder lowers it to 1 and then 0, and that last one
            // completes both blocks and reports the total.
            if (Interlocked.Decrement(ref _pendingFolders) == 0)
            {
                // When last folder finishes, complete the file block so it can drain and finish.
                folderRequestsQueue.Complete();
                fileDownloadQueue.Complete();
                CalculatingComplete();
            }
        }
    }

    /// <summary>
    /// Remote names come from the server: a rooted name or ".." segments would put an entry
    /// outside the local folder, so such an entry is refused.
    /// </summary>
    private static bool IsInside(string folder, string path)
    {
        var root = Path.GetFullPath(folder);
        // A drive or file system root already ends in a separator.
        root = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // The trailing separator keeps sibling folders out: with folder "/srv/out",
        // "/srv/output/a" doesn't start with "/srv/out/" and is refused. A name of "." resolves to
        // "/srv/out" itself and is refused too.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    private void CalculatingComplete()
    {
        // Called once, either after a single top-level file is queued or when the last folder
        // finishes; after either point _totalBytes no longer grows.
        CalculatingCompleteReport?.Invoke(_totalBytes);
    }
}
