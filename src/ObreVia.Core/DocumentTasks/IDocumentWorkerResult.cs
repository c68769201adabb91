/*
 * Document task result: concurrent error and info message bags, a status and a success flag.
 */
using System.Collections.Concurrent;

namespace ObreVia.Core.DocumentTasks
{
    public interface IDocumentWorkerResult
    {
        ConcurrentBag<string> Errors { get; set; }
        ConcurrentBag<string> Info { get; set; }
        bool Success { get; }
        TaskStatuses Status { get; set; }
    }
}
