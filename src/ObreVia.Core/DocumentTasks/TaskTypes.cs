/*
 * Shared callbacks, statuses and the task contract for document operations. The delegates report
 * status changes, processed and total byte counts, and newly uploaded documents. An IDocumentTask
 * runs through ExecuteTaskAsync, can be cancelled, and offers a ManualResetEventSlim for waiting
 * until it finishes.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;

namespace ObreVia.Core.DocumentTasks
{
    public delegate void ChangeTaskStatusDelegate(TaskStatuses newStatus);

    public delegate void ProcessedBytesReportDelegate(ulong processedBytes);

    public delegate void CalculatingCompleteDelegate(ulong totalBytes);

    public enum TaskStatuses
    {
        InProgress,
        Pending,
        Fail,
        CompleteWithIssues,
        Complete,
        Canceled

    }

    public delegate void DocumentUploadedDelegate(IDocumentDownload workingFolder, IDocumentDownload newDocument);

    public interface IDocumentTask
    {
        ManualResetEventSlim CompletionWaitHandler { get; }
        bool Success { get; }
        Task ExecuteTaskAsync();
        void Cancel();
    }
}
