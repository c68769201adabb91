/*
 * Uploads a local file or registers a folder. For a file it creates a physical document, uploads
 * the content through a payload encryptor while reporting progress, and then creates the document
 * record that references it. A folder goes straight to the record with no physical id and size 0.
 * The created document is stored in TaskObject.Result, and a failed step throws.
 */
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Results;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObreVia.Core.DocumentTasks
{
    public class UploadTask : DocumentTaskAbstract<DocumentUploader.UploadTaskDescription>
    {
        private ApiClient _apiClient;

        public UploadTask(DocumentUploader.UploadTaskDescription uploadDescription, ApiClient apiClient, CancellationToken cancellationToken)
            : base(uploadDescription, cancellationToken)
        {
            _apiClient = apiClient;
        }

        protected override async Task<bool> ExecuteTaskInternalAsync()
        {
            string fullPath = TaskObject.SrcFullPath;
            long fileSize = 0;

            if (!TaskObject.IsFolder)
            {
                var info = new FileInfo(fullPath);
                fileSize = info.Length;
            }


            PhysicalDocument physicalDocument = null;
            API.Cryptography.PayloadArrayEncryptor payloadEncryptor = null;
            var tenantId = TaskObject.Tenant.Id;
            if (!TaskObject.IsFolder)
            {
                physicalDocument = await _apiClient.CreatePhysicalDocument(cancellationToken).ConfigureAwait(false);
                // The encryptor receives UploadBytesReport as its progress callback, which passes
                // counts on to TaskObject.BytesProcessed.
                payloadEncryptor = _apiClient.GeneratePayloadEncryptor(TaskObject.Tenant, UploadBytesReport);

                var uploadResult = await _apiClient.UploadPhysicalDocumentData(physicalDocument.id, payloadEncryptor, fullPath, fileSize, 0, cancellationToken).ConfigureAwait(false);
                if (!uploadResult)
                {
                    throw new System.Exception("UploadPhysicalDocumentData error");
                }
            }

            // For folders the physical id is null through the null-conditional access, and
            // fileSize is still 0.
            var document = await _apiClient.CreateDocumentAsync(physicalDocument?.id, tenantId, TaskObject.ParentFolder, Path.GetFileName(fullPath), fileSize, cancellationToken).ConfigureAwait(false);
            // A null result from the API is turned into an exception so the task does not report
            // success without a document.
            if (document == null)
            {
                throw new System.Exception("Upload fail");
            }

            TaskObject.Result = document;

            System.Threading.Tasks.Task.Delay(100).Wait();
            return true;
        }

        private void UploadBytesReport(long bytesUploaded)
        {
            TaskObject.BytesProcessed?.Invoke((ulong)bytesUploaded);
        }
    }
}
