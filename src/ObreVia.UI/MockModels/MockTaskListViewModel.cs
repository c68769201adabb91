/*
 * Populates a task list view model with fixed sample download and upload tasks in completed,
 * in-progress and failed states. The static constructor creates the two sample documents and the
 * message lists before FillMockData reads them, and each call adds twenty tasks.
 */
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.UI.ViewModels;
using ObreVia.UI.ViewModels.FileTasks;

namespace ObreVia.UI.MockModels
{
    internal class MockTaskListViewModel : TasksListViewModel
    {
        private static IDocumentDownload testFolder;
        private static IDocumentDownload testFile;
        private static List<string> errors;
        private static List<string> infos;

        public MockTaskListViewModel()
        {
            FillMockData(this);
        }
        internal static void FillMockData(TasksListViewModel fileTasksViewModel)
        {
            // Thirty copies of "bla bla bla " joined by spaces make one long info line. The
            // default message of NullReferenceException serves as the sample error text.
            var twink = string.Join(' ', Enumerable.Range(0, 30).Select(i => "bla bla bla "));
            var exMessage = new NullReferenceException().Message;

            // The lists are static, so each call appends seven more entries to the same two lists.
            for (int i = 0; i < 7; i++)
            {
                errors.Add(exMessage);
                infos.Add(twink);
            }
            var resultViewModels = new List<FileTaskResultViewModel>();

            // The three results cover info only, errors only, and both. The failed-task loop below
            // takes one result per pass.
            var infoModel = new FileTaskResultViewModel() { Info = infos, };
            var errorsModel = new FileTaskResultViewModel() { Errors = errors };
            var allInfoModel = new FileTaskResultViewModel() { Errors = errors, Info = infos };
            resultViewModels.Add(infoModel);
            resultViewModels.Add(errorsModel);
            resultViewModels.Add(allInfoModel);

            //downloads completed success
            fileTasksViewModel.AddTask(new DownloadTaskViewModel(testFile, "sss") { ShowOk = true, Complete = true, WorkerResult = new() });
            fileTasksViewModel.AddTask(new DownloadTaskViewModel(testFolder, "sss") { ShowOk = true, Complete = true, WorkerResult = new() });
            //uploads comleted
            fileTasksViewModel.AddTask(new UploadTaskViewModel(new (), testFile, "sss") { ShowOk = true, Complete = true, WorkerResult = new() });
            fileTasksViewModel.AddTask(new UploadTaskViewModel(new (), testFolder, "sss") { ShowOk = true, Complete = true, WorkerResult = new() });


            //downloads in progress
            fileTasksViewModel.AddTask(new DownloadTaskViewModel(testFile, "sss") { PercentComplete = 60, Status = "(125Mb / 30Gb)" });
            fileTasksViewModel.AddTask(new DownloadTaskViewModel(testFolder, "sss") { PercentComplete = 45, Status = "(585Mb / 10Gb)" });
            //uploads in progress
            fileTasksViewModel.AddTask(new UploadTaskViewModel(new (), testFile, "Test folder long long long name long namelong namelong NAME") { PercentComplete = 60, Status = "(125Mb / 30Gb)" });
            fileTasksViewModel.AddTask(new UploadTaskViewModel(new (), testFolder, "sss") { PercentComplete = 45, Status = "(585Mb / 10Gb)" });


            //downloads failed
            for (int index = 0; index < 3; index++)
            {
                var resultViewModel = resultViewModels[index];
                fileTasksViewModel.AddTask(new DownloadTaskViewModel(testFile, "sss") { Complete = true, ShowAdditionalInfoButton = true, WorkerResult = resultViewModel });
                fileTasksViewModel.AddTask(new DownloadTaskViewModel(testFolder, "sss") { Complete = true, ShowAdditionalInfoButton = true, WorkerResult = resultViewModel });
                //uploads failed
                fileTasksViewModel.AddTask(new UploadTaskViewModel(new(), testFile, "sss") { Complete = true, ShowAdditionalInfoButton = true, WorkerResult = resultViewModel });
                fileTasksViewModel.AddTask(new UploadTaskViewModel(new (), testFolder, "sss") { Complete = true, ShowAdditionalInfoButton = true, WorkerResult = resultViewModel });
            }
        }

        /// <summary>
        /// Runs before the first instance is created or FillMockData is first called, so testFile,
        /// testFolder and both lists are set when they are used. Only testFile sets Type to file.
        /// </summary>
        static MockTaskListViewModel()
        {
            testFolder = new Core.API.Models.Results.DocumentDownload()
            {
                Name = "Test folder name",
            };
            testFile = new Core.API.Models.Results.DocumentDownload()
            {
                Name = "Test file name",
                Type = Core.API.Models.Results.DocumentTypeEnum.file,
            };
            errors = new List<string>();
            infos = new List<string>();

        }
    }
}
