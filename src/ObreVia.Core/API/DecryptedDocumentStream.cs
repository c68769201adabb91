using ObreVia.Core.API.Cryptography.Decryptors;
using ObreVia.Core.API.Models.Interfaces;

namespace ObreVia.Core.API
{
    /// <summary>
    /// Read-only stream over a document's decrypted content, fetched chunk after chunk as
    /// DownloadTask does, so a viewer can decode it without a file on disk. Reads block, so it is
    /// meant to be read off the UI thread.
    /// </summary>
    public class DecryptedDocumentStream : Stream
    {
        private readonly IDocumentDownload _document;
        private readonly ApiClient _apiClient;
        private AbstractChunkDecryptor? _worker;
        private byte[] _chunk = Array.Empty<byte>();
        private int _chunkNumber = -1;
        private long _position;

        public DecryptedDocumentStream(IDocumentDownload document, ApiClient apiClient)
        {
            _document = document;
            _apiClient = apiClient;
        }

        public override bool CanRead => true;
        // Seekable, because WPF's BitmapDecoder copies a stream that can't seek in the background
        // and reports back through a dispatcher that a worker thread never runs.
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _document.Size ?? 0;

        public override long Position
        {
            get => _position;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public override int Read(Span<byte> buffer)
        {
            if (buffer.Length == 0)
                return 0;

            var worker = GetWorker();
            var fileChunkSize = worker.PhysicalDocument.fileChunkSize;
            var chunkNumber = (int)(_position / fileChunkSize);
            if (chunkNumber >= worker.PhysicalDocument.count)
                return 0;

            // A chunk is fetched and decrypted only when the position has left the one held.
            if (chunkNumber != _chunkNumber)
            {
                _chunk = worker.GetChunkDecryptedData(chunkNumber).GetAwaiter().GetResult();
                // Frees the prefetched encrypted bytes of the chunk just decrypted.
                worker.ChunkComplete(chunkNumber);
                _chunkNumber = chunkNumber;
            }

            var chunkOffset = (int)(_position % fileChunkSize);
            var count = Math.Min(buffer.Length, _chunk.Length - chunkOffset);
            if (count <= 0)
                return 0;

            _chunk.AsSpan(chunkOffset, count).CopyTo(buffer);
            _position += count;
            return count;
        }

        private AbstractChunkDecryptor GetWorker()
        {
            // The worker is made on first use, so building the stream costs no request.
            return _worker ??= _apiClient.GetDocumentDownloadWorkerAsync(_document, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Only moves the position: the next read loads the chunk it falls in, unless that chunk
        /// is the one already held.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            _position = origin switch
            {
                SeekOrigin.Current => _position + offset,
                SeekOrigin.End => Length + offset,
                _ => offset,
            };
            return _position;
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _worker?.Dispose();
            base.Dispose(disposing);
        }
    }
}
