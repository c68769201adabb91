/*
 * Holds the error and info messages from one document worker run for display. Success means the
 * error list is empty, and the constructor copies both message sequences into new lists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObreVia.Core.DocumentTasks;

namespace ObreVia.UI.ViewModels
{
    public class FileTaskResultViewModel : ObservableObject
    {
        public List<String> Errors { get; set; } = new List<String>();
        public List<String> Info { get; set; } = new List<String>();
        public Boolean Success => Errors.Count == 0;
        public Boolean AnyInfo => Info.Count > 0;

        public FileTaskResultViewModel() { }
        public FileTaskResultViewModel(IDocumentWorkerResult documentWorkerResult)
        {
            this.Errors = documentWorkerResult.Errors.ToList();
            this.Info = documentWorkerResult.Info.ToList();
        }
    }
}
