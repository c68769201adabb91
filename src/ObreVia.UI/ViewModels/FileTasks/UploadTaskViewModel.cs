/*
 * Runs one upload of a local file or folder into a destination folder as a progress-reporting
 * task. DoTask creates a DocumentUploader bound to the task's cancellation token and connects its
 * status, byte and per-document callbacks. It measures the total size of the source, then awaits
 * the upload. Each byte report adds to a running total, and the status text and percentage are
 * derived from that total and the measured size. DocumentUploadedCallBack must be assigned before
 * the task runs, because DoTask copies it into the uploader.
 */
using ObreVia.Core.DocumentTasks;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Results;
using ObreVia.UI.Helpers;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ObreVia.UI;

namespace ObreVia.UI.ViewModels.FileTasks
{
    public class UploadTaskViewModel : AbstractFileTaskViewModel
    {
        private static readonly Brush _brush = Brushes.BlueViolet;
        private string srcPath;
        private DocumentUploader documentUploader;
        private Tenant tenant;
        /// <summary>
        /// Measured once per run before the upload starts and used as the percentage denominator;
        /// it is zero for an empty source.
        /// </summary>
        private ulong _totalBytes;
        /// <summary>
        /// Each report is added as an increment. Interlocked.Add keeps the sum correct if reports
        /// arrive on several threads at once.
        /// </summary>
        private ulong _totalProcessed;
        public DocumentUploadedDelegate DocumentUploadedCallBack { get; set; }

        static UploadTaskViewModel()
        {
            _brush = Brushes.BlueViolet;
            _brush = (Brush)new BrushConverter().ConvertFromString("#18209F");
        }
        
        public override string IconName => "Upload";

        public override Brush Color => _brush;
        
        public override string ExternalLinkToolTip => "Show in folder";

        /// <summary>
        /// The base receives the source's file name and whether it is a directory. The destination
        /// becomes the working document that DoTask uploads into.
        /// </summary>
        public UploadTaskViewModel(Tenant tenant, IDocumentDownload destFolder, string srcDocument):
            base(Path.GetFileName(srcDocument), Directory.Exists(srcDocument))
        {
            this.tenant = tenant;
            _workingDocument = destFolder;
            srcPath = srcDocument;
        }

        protected override async Task<IDocumentWorkerResult> DoTask()
        {
            var app = ((App)Application.Current);
            
            // The uploader is created per run so it carries the current token; BytesUploadedReport
            // reads its Status to decide whether to ignore a report.
            documentUploader = new DocumentUploader(tenant, app.ApiClient, _taskTokenSource.Token, 3, 10)
            {
                ChangeStatusReport =  StatusChanged,
                UploadedBytesReport = BytesUploadedReport,
                DocumentUploadedCallBack = DocumentUploadedCallBack
            };
            
            // The total is computed before the upload begins, so no byte report is measured
            // against a zero total and shown as 100%.
            SetStatus("Calculating..", false);
            if(Directory.Exists(srcPath))
                _totalBytes = FileExplorerHelper.GetDirectorySize(srcPath);
            else
                _totalBytes = (ulong)new FileInfo(srcPath).Length;

            // The continuation does not return to the UI thread; the progress callback marshals
            // PercentComplete itself.
            return await documentUploader.UploadToFolder(_workingDocument, srcPath).ConfigureAwait(false);
        }
        
        private void BytesUploadedReport(ulong processed)
        {
            // Reports that arrive after the uploader leaves the InProgress state are dropped, so a
            // finished or cancelled task keeps its last status.
            if(documentUploader.Status != TaskStatuses.InProgress)
                return;
            // Interlocked.Add returns the new sum, so the formatted figure matches the value just
            // stored.
            var processedStr = Interlocked.Add(ref _totalProcessed ,processed).BytesToHumanReadableFileSize();
            var total = _totalBytes.BytesToHumanReadableFileSize();
            // 512 of 1024 bytes gives 50. An empty file or folder has nothing left to send, so a
            // zero total counts as 100 rather than dividing by zero.
            var percent = _totalBytes == 0 ? 100u : (uint)(((double)_totalProcessed / _totalBytes) * 100);
                SetStatus($"({processedStr}/{total}) {percent}%", false);

            // Blocks the reporting thread until the UI thread has applied the bound percentage.
            Application.Current.Dispatcher.Invoke((() => PercentComplete = percent));
        }

       
        protected override void GoExternalLink()
        {
        }
    }
}
