/*
 * Downloads a document's decrypted chunks into a temporary file next to the target path, checks
 * the file's length against the expected size when one is known, and then renames it to the
 * target. A non-empty temp file left by an earlier run is resumed from the byte where it stops.
 * DownloadBytesReportAction is called with every byte count, including the bytes found on disk
 * when resuming. Finally deletes the temp file when the task succeeded or the file is empty, so a
 * failed run leaves its partial bytes for the next run.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Results;
using System.Net.Http;
using System.Threading.Tasks.Dataflow;
using ObreVia.Core.API.Utils;
using System.Threading;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models;
using ObreVia.Core.API.Cryptography.Decryptors;
using ObreVia.Core.API.Cryptography;

namespace ObreVia.Core.DocumentTasks
{
    public class DownloadTask : DocumentTaskAbstract<DownloadTaskDescription>
    {
        /// <summary>
        /// Stays empty until the temp path is built; Finally reads it, so a task that fails before
        /// that point has no temp file to remove.
        /// </summary>
        private string tempFile = string.Empty;
        private ApiClient apiClient;
    
        public DownloadTask(DownloadTaskDescription downloadDescription, ApiClient apiClient, CancellationToken cancellationToken)
            : base(downloadDescription, cancellationToken)
        {
            this.apiClient = apiClient;

            DownloadBytesReportAction = downloadDescription.DownloadBytesReportAction;       
            TaskStartedAction = downloadDescription.TaskStartedAction; 
            TaskCompleteAction = downloadDescription.TaskCompleteAction;
        }

        protected override async Task<bool> ExecuteTaskInternalAsync()
        {
            var document = TaskObject.Document;
            // An existing target counts as done: its full expected size is reported so progress
            // totals still add up, and nothing is fetched.
            if (File.Exists(TaskObject.FullPath))
            {
                DownloadBytesReportAction?.Invoke((ulong)document.Size.GetValueOrDefault());
                return true;
            }

            using var downloadDocumentWorker = await apiClient.GetDocumentDownloadWorkerAsync(document, cancellationToken, 0).ConfigureAwait(false);

            // The temp name depends only on the physical document, so a rerun for the same
            // document finds and resumes the same file.
            tempFile = Path.Combine(Path.GetDirectoryName(TaskObject.FullPath), $"{document.PhysicalDocument.Value}.df_unconfirmed");
            var fileMode = FileMode.OpenOrCreate;
            var startFromChunk = 0;
            int chunkOffset = 0;
            if (File.Exists(tempFile))
            {
                fileMode = FileMode.Append;
                FileInfo info = new FileInfo(tempFile);
                var offset = info.Length;
                DownloadBytesReportAction?.Invoke((ulong)offset);
                // Example: with a chunk size of 1000 and 2500 bytes already on disk, the loop
                // starts at chunk 2 and chunkOffset below becomes 500.
                startFromChunk = (int)(offset / downloadDocumentWorker.PhysicalDocument.fileChunkSize);
                // Warms the cache for the resume chunk before the loop fetches it again. A temp file
                // that already holds every chunk has no resume chunk.
                if (startFromChunk < downloadDocumentWorker.PhysicalDocument.count)
                    await MemoryCacheService.GetCacheAsync(async () => await downloadDocumentWorker.GetChunkDecryptedData(startFromChunk).ConfigureAwait(false), $"{downloadDocumentWorker.PhysicalDocument}_{startFromChunk}", 3, false).ConfigureAwait(false);
                chunkOffset = (int)(offset % downloadDocumentWorker.PhysicalDocument.fileChunkSize);
            }

            // Append positions writes at the end of the partial file, while a fresh download
            // creates the file through OpenOrCreate; FileShare.Read lets others read it while it
            // grows.
            using var file = File.Open(tempFile, fileMode, FileAccess.Write, FileShare.Read);
            for (int i = startFromChunk; i < downloadDocumentWorker.PhysicalDocument.count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = await downloadDocumentWorker.GetChunkDecryptedData(i);

                // On the resume chunk this skips the bytes already written (500 of chunk 2 in the
                // example); every later chunk is written whole.
                var fileContent = chunk.AsMemory(chunkOffset, chunk.Length - chunkOffset);
                await file.WriteAsync(fileContent);
                
                //Confirm the chunk as a completed download...
                downloadDocumentWorker.ChunkComplete(i);
                                               
                if (chunkOffset > 0) { chunkOffset = 0; }
                
                // Callback to parent task function that has the Bytes Downloaded Count.
                DownloadBytesReportAction?.Invoke((ulong)fileContent.Length);
            }
            // Closing flushes and releases the handle before the length is measured and the file
            // is retimed and moved.
            file.Close();

            if (document.Size.HasValue)
            {
                FileInfo info = new FileInfo(tempFile);
                var size = info.Length;
                // A size mismatch throws and deletes the temp file: a later run would take its
                // bytes as finished chunks and fail the same check again.
                if (size != document.Size.Value)
                {
                    File.Delete(tempFile);
                    throw new IOException($"Downloaded {size} bytes, expected {document.Size.Value} for '{document.Name}'");
                }
            }

            FileInfo fi = new FileInfo(tempFile);
            {
                fi.LastWriteTimeUtc = document.UploadDate.Value;
                fi.CreationTimeUtc = document.UploadDate.Value;
                fi.Attributes = FileAttributes.Normal;
            }

            // If the target appeared meanwhile it is left untouched, and the temp file stays
            // behind for Finally to delete once the task counts as successful.
            if (!File.Exists(TaskObject.FullPath))
            {
                File.Move(tempFile, TaskObject.FullPath);
            }

            return true;
        }
        
        public override void Finally()
        {
            try
            {
                var file = new FileInfo(tempFile);
                if (file.Exists)
                {
                    // A non-empty temp file from a failed run is kept so the next run can resume
                    // it; errors here are swallowed so cleanup never throws.
                    if (file.Length == 0 || Success == true)
                    {
                        file.Delete();
                    }
                }
            }
            catch { }
        }
    }
}
