using ObreVia.Core.DocumentTasks;
using System.Diagnostics;

namespace ObreVia.UI.ViewModels.FileTasks
{
    /// <summary>
    /// Shows a file the program cannot display itself (PDF, Office): it is downloaded to a
    /// temporary folder and opened with the system's default program.
    /// </summary>
    public class ExternalViewTaskViewModel : DownloadTaskViewModel
    {
        public override string IconName => "Eye";

        public override string ExternalLinkToolTip => "Open";

        public ExternalViewTaskViewModel(DocumentViewModel document) :
            base(document, Path.Combine(Path.GetTempPath(), "ObreVia", Guid.NewGuid().ToString("N")))
        {
        }

        protected override async Task<IDocumentWorkerResult> DoTask()
        {
            // A single file is written into the target folder, which must already exist.
            Directory.CreateDirectory(_targetPath);
            var result = await base.DoTask().ConfigureAwait(false);
            if (result.Success)
                GoExternalLink();
            return result;
        }

        protected override void GoExternalLink()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(_targetPath, _workingDocument.Name)) { UseShellExecute = true });
        }
    }
}
