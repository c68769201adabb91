/*
 * Download row of the tasks panel: it downloads a document, file or folder, into a chosen folder
 * and can then select the result in the file explorer. DoTask hands the task's token and three
 * callbacks to a DocumentDownloader: status changes go to StatusChanged, the total size is stored
 * once it is counted, and each running byte count becomes status text and a percentage. The stored
 * total is what switches the progress text from bytes alone to bytes, total and percent.
 */
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Results;
using ObreVia.Core.DocumentTasks;
using ObreVia.UI.Helpers;
using System.Windows;
using System.Windows.Media;

namespace ObreVia.UI.ViewModels.FileTasks
{
    public class DownloadTaskViewModel : AbstractFileTaskViewModel
    {
        private static readonly Brush _brush = (Brush)new BrushConverter().ConvertFromString("#0F7B6C");
        protected readonly string _targetPath;
        private ulong _totalBytes;

        public override string IconName => "Download";

        public override Brush Color => _brush;

        public override string ExternalLinkToolTip => "Show in folder";

        public DownloadTaskViewModel(IDocumentDownload document, string targetPath) :
            base(document.Name, document.Type == DocumentTypeEnum.folder)
        {
            _workingDocument = document;
            _targetPath = targetPath;
        }

        protected override async Task<IDocumentWorkerResult> DoTask()
        {
            var app = ((App)Application.Current);

            // The downloader uses the task's token, so cancelling the task stops the download.
            var documentDownloader = new DocumentDownloader(app.ApiClient, _workingDocument, _taskTokenSource.Token)
            {
                ChangeStatusReport = StatusChanged,
                DownloadBytesReport = BytesDownloadedReport,
                CalculatingCompleteReport = total => _totalBytes = total
            };

            return await documentDownloader.DownloadAsync(_targetPath).ConfigureAwait(false);
        }

        /// <summary>
        /// The downloader reports the running total. Until every folder is listed the total size
        /// is unknown, so only the bytes so far are shown.
        /// </summary>
        private void BytesDownloadedReport(ulong processed)
        {
            var processedStr = processed.BytesToHumanReadableFileSize();
            if (_totalBytes == 0)
            {
                SetStatus($"({processedStr})", false);
                return;
            }

            // Capped at 100 and truncated by the cast: 2,999 of 4,000 bytes gives 74.975, shown as
            // 74%.
            var percent = (uint)Math.Min(100, (double)processed / _totalBytes * 100);
            SetStatus($"({processedStr}/{_totalBytes.BytesToHumanReadableFileSize()}) {percent}%", false);
            // The status text is set on whichever thread reports, but PercentComplete is set
            // through the UI dispatcher.
            Application.Current.Dispatcher.Invoke(() => PercentComplete = percent);
        }

        protected override void GoExternalLink()
        {
            FileExplorerHelper.OpenExplorerAndSelectFile(Path.Combine(_targetPath, _workingDocument.Name));
        }
    }
}
