using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.DocumentTasks;
using ObreVia.UI.Views;
using System.Windows;
using System.Windows.Media;

namespace ObreVia.UI.ViewModels
{
    /// <summary>
    /// One row of the tasks panel: a download or upload that runs off the UI thread and ends with
    /// its worker's result. Complete is set last, since TasksListViewModel frees the slot on it.
    /// </summary>
    public abstract partial class AbstractFileTaskViewModel : ObservableObject
    {
        protected IDocumentDownload? _workingDocument;
        protected CancellationTokenSource _taskTokenSource = new CancellationTokenSource();
        private bool _finalStatus;

        [ObservableProperty]
        private bool complete;

        [ObservableProperty]
        private bool showOk;

        [ObservableProperty]
        private bool showAdditionalInfoButton;

        [ObservableProperty]
        private double percentComplete;

        [ObservableProperty]
        private string status = string.Empty;

        [ObservableProperty]
        private FileTaskResultViewModel? workerResult;

        public string Name { get; }
        public bool IsFolder { get; }
        public abstract string IconName { get; }
        public abstract Brush Color { get; }
        public virtual string ExternalLinkToolTip => "Open";

        protected AbstractFileTaskViewModel(string name, bool isFolder)
        {
            Name = name;
            IsFolder = isFolder;
        }

        protected abstract Task<IDocumentWorkerResult> DoTask();

        protected abstract void GoExternalLink();

        /// <summary>
        /// Once a final status is shown, late progress reports from worker threads no longer
        /// replace it.
        /// </summary>
        public void SetStatus(string status, bool isFinal)
        {
            if (_finalStatus && !isFinal)
                return;
            _finalStatus = isFinal;
            Status = status;
        }

        public void StatusChanged(TaskStatuses newStatus)
        {
            var text = newStatus switch
            {
                TaskStatuses.InProgress => "In progress",
                TaskStatuses.Pending => "Pending",
                TaskStatuses.Fail => "Failed",
                TaskStatuses.CompleteWithIssues => "Completed with issues",
                TaskStatuses.Complete => "Completed",
                _ => "Canceled"
            };
            SetStatus(text, newStatus is not (TaskStatuses.InProgress or TaskStatuses.Pending));
        }

        public void Start()
        {
            _ = Task.Run(async () =>
            {
                FileTaskResultViewModel result;
                try
                {
                    result = new FileTaskResultViewModel(await DoTask().ConfigureAwait(false));
                }
                catch (Exception x)
                {
                    // A task that could not even start still ends as a failed row the user can open.
                    result = new FileTaskResultViewModel { Errors = { x.Message } };
                    SetStatus("Failed", true);
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    WorkerResult = result;
                    // A task with issues stays in the panel, so its details can still be opened.
                    ShowOk = result.Success && !result.AnyInfo;
                    ShowAdditionalInfoButton = !ShowOk;
                    Complete = true;
                });
            });
        }

        [RelayCommand]
        private void Cancel()
        {
            _taskTokenSource.Cancel();
        }

        [RelayCommand]
        private void OpenExternalLink()
        {
            GoExternalLink();
        }

        [RelayCommand]
        private void ShowResult()
        {
            if (WorkerResult != null)
                new TaskInfoWindow(WorkerResult).Show();
        }
    }
}
