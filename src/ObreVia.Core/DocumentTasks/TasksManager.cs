/*
 * Runs posted document tasks on a shared dataflow block with bounded parallelism. Init must run
 * before PostTask, since the queue is null until then.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace ObreVia.Core.DocumentTasks;

public static class TasksManager
{
    private static ActionBlock<IDocumentTask> tasksQueue;
    private static CancellationToken cancellation;

    public static void Init(CancellationToken cancellationToken, int maxConcurrentTasks = 10)
    {
        // Tasks run at most maxConcurrentTasks at a time; cancelling the token stops the block from
        // taking further items.
        tasksQueue = new ActionBlock<IDocumentTask>(ExecuteTask, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = maxConcurrentTasks,
            CancellationToken = cancellationToken
        });
        TasksManager.cancellation = cancellationToken;
    }
    
    public static IDocumentTask PostTask(IDocumentTask task)
    {
        // Post's result is ignored: after cancellation the block declines items, yet the task is
        // still returned.
        tasksQueue.Post(task);
        return task;
    }

    static async Task ExecuteTask(IDocumentTask task)
    {
        try
        {
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            
            // Exceptions are swallowed so one failing task cannot fault the block and stop the
            // rest.
            await task.ExecuteTaskAsync().ConfigureAwait(false);
        }
        catch
        {}
    }
}
