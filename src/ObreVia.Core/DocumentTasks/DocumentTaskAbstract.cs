/*
 * Runs one unit of work whose body a subclass supplies in ExecuteTaskInternalAsync.
 * ExecuteTaskAsync stores the result in Success, sets CompletionWaitHandler, which the downloader
 * and uploader workers block on, and then starts Finally on the thread pool without waiting for
 * it. The token a subclass sees links the caller's token with a private source, so Cancel stops
 * this task alone.
 */
using System.Runtime.CompilerServices;

namespace ObreVia.Core.DocumentTasks;

public abstract class DocumentTaskAbstract<T> : IDocumentTask where T : class
{
    protected CancellationToken cancellationToken;
    private CancellationTokenSource privateTokenSource;
    private CancellationTokenSource linkedTokenSource;

    public DocumentTaskAbstract(T taskObject, CancellationToken cancellationToken)
    {
        this.TaskObject = taskObject;
        this.privateTokenSource = new CancellationTokenSource();
        this.linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(privateTokenSource.Token, cancellationToken);
        this.cancellationToken = linkedTokenSource.Token;
        CompletionWaitHandler = new ManualResetEventSlim(false);
    }

    public async Task ExecuteTaskAsync()
    {
        try
        {
            TaskStartedAction?.Invoke();
            this.Success = await ExecuteTaskInternalAsync().ConfigureAwait(false);
        }
        catch (Exception x)
        {
            OnException(x);
        }
        finally
        {
            // Set before TaskCompleteAction, so waiters are released even if that callback throws.
            CompletionWaitHandler.Set();
            TaskCompleteAction?.Invoke(this.Success);
            // Unregisters from the caller's long-lived token once the task has run.
            linkedTokenSource.Dispose();

            try
            {
                _ = Task.Run(() =>
                {
                    this.Finally();
                });
            }
            catch
            {
            }
        }
    }


    public virtual void OnException(Exception x)
    {
        // The default rethrows, so the exception leaves ExecuteTaskAsync only after the finally
        // block has set the handle; Success stays false.
        throw x;
    }

    public virtual void Finally()
    {
    }

    public void Cancel()
    {
        this.privateTokenSource.Cancel();
    }

    protected abstract Task<bool> ExecuteTaskInternalAsync();

    public ManualResetEventSlim CompletionWaitHandler { get; private set; }
    public bool Success { get; private set; }

    protected T TaskObject { get; private set; }

    protected Action<ulong>? DownloadBytesReportAction { get; set; }

    protected Action? TaskStartedAction { get; set; }

    protected Action<bool>? TaskCompleteAction { get; set; }
}
