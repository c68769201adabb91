/*
 * Downloads a document's encrypted chunks through the API client, reading ahead, and decrypts them
 * with a cipher that the subclass supplies. DownloadEncryptedChunk starts tasks for the requested
 * chunk and up to 19 more after it, and keeps each task in a dictionary so later requests reuse
 * it. GetChunkDecryptedData awaits a chunk, cuts it into segments of PhysicalDocument.chunkSize
 * bytes and decrypts them in order with one IV array that Decrypt may change between segments.
 * ChunkComplete drops a finished chunk's task and Dispose drops them all.
 */
using ObreVia.Core.API.Models.Results;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObreVia.Core.API.Cryptography.Decryptors
{
    public abstract class AbstractChunkDecryptor : IDisposable
    {
        protected byte[] _key;
        protected CancellationToken _cancellationToken;
        /// <summary>
        /// Holds download tasks by chunk number, and completed results stay in memory until
        /// ChunkComplete removes them.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task<byte[]>> _downloadTasksDictionary = new ConcurrentDictionary<int, Task<byte[]>>();
        private int _lastEncryptedChunkRequested;
        public Action<string> WriteLog;

        internal PhysicalDocument PhysicalDocument { get; private set; }
        protected ApiClient _apiClient;
        private Guid _documentId;
        public abstract byte[] GetIV(int chunkNumber);
        public abstract byte[] Decrypt(byte[] encryptedData, byte[] iv);

        protected AbstractChunkDecryptor(ApiClient apiClient, byte[] key, Guid documentId, PhysicalDocument physicalDocument, CancellationToken cancellationToken)
        {
            _documentId = documentId;
            _apiClient = apiClient;
            _key = key;
            _cancellationToken = cancellationToken;
            PhysicalDocument = physicalDocument;
        }

        public virtual Task<byte[]> DownloadEncryptedChunk(int chunkNum)
        {
            // The lock keeps the check-then-add and the final lookup together, so two callers
            // never start the same chunk twice; a chunk already removed by ChunkComplete is
            // downloaded again if asked for.
            lock (_downloadTasksDictionary)
            {
                // For example, with 50 chunks a request for 45 schedules 45 to 49. A chunk number
                // at or past count throws, because the range count is negative or no task exists
                // for it.
                var count = Math.Min(20, PhysicalDocument.count - chunkNum);
                foreach (var i in Enumerable.Range(chunkNum, count))
                {
                    if (!_downloadTasksDictionary.ContainsKey(i))
                        _downloadTasksDictionary.TryAdd(i, Task.Run(async () =>
                        {
                            return await _apiClient.DownloadChunkDataAsync(_documentId, i, _cancellationToken).ConfigureAwait(false);
                        }));
                }
                _lastEncryptedChunkRequested = chunkNum + count;
                return _downloadTasksDictionary[chunkNum];
            }
        }

        public virtual async Task<byte[]> GetChunkDecryptedData(int chunkNum)
        {
            var encData = await DownloadEncryptedChunk(chunkNum).ConfigureAwait(false);

            // The decrypted data can be no longer than the encrypted data, so this buffer is big
            // enough as long as Decrypt never returns more bytes than it was given;
            // Take(decLength) trims it at the end.
            var decData = new byte[encData.Length];
            var encIndex = 0; var decIndex = 0; var decLength = 0;
            // One IV array serves the whole chunk, and Decrypt may overwrite it so that each
            // segment starts from the IV the previous segment left behind.
            var iv = GetIV(chunkNum);

            while (encIndex < encData.Length)
            {
                // For example, 2500 encrypted bytes with a chunkSize of 1000 give segments of
                // 1000, 1000 and 500 bytes.
                var segment = new byte[Math.Min(PhysicalDocument.chunkSize, encData.Length - encIndex)];
                Array.Copy(encData, encIndex, segment, 0, segment.Length);

                encIndex += segment.Length;

                segment = Decrypt(segment, iv);

                Array.Copy(segment, 0, decData, decIndex, segment.Length);

                decIndex += segment.Length;
                decLength += segment.Length;
            }
            return decData.Take(decLength).ToArray();
        }

        public virtual void ChunkComplete(int chunkNum)
        {
            _downloadTasksDictionary.TryRemove(chunkNum, out _);
        }

        public void Dispose()
        {
            _downloadTasksDictionary.Clear();
        }
    }
}
