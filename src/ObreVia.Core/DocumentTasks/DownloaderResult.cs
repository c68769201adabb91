/*
 * Carries the downloader's outcome and the items its two queues take. Errors and Info are
 * concurrent bags because many workers add to them at once, and Success holds only while Errors is
 * empty.
 */
using System.Collections.Concurrent;
using ObreVia.Core.API.Models.Interfaces;

namespace ObreVia.Core.DocumentTasks;

public class DownloaderResult : IDocumentWorkerResult
{
    public bool Success => Errors.IsEmpty;
    public ConcurrentBag<string> Errors { get; set; } = new ConcurrentBag<string>();
    public ConcurrentBag<string> Info { get; set; } = new ConcurrentBag<string>();
    public TaskStatuses Status { get; set; }
}

public class DownloadFolderTaskDescription
{
    public IDocumentDownload Folder { get; set; }
    public string FullPath { get; set; }
}

public class DownloadTaskDescription
{
    public IDocumentDownload Document { get; set; }
    public string FullPath { get; set; }

    public Action<ulong>? DownloadBytesReportAction { get; set; }

    public Action? TaskStartedAction { get; set; }

    public Action<bool>? TaskCompleteAction { get; set; }
}
