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
        private int _chunkOffset;
        private int _nextChunk;
        private long _position;

        public DecryptedDocumentStream(IDocumentDownload document, ApiClient apiClient)
        {
            _document = document;
            _apiClient = apiClient;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public override int Read(Span<byte> buffer)
        {
            if (buffer.Length == 0)
                return 0;

            while (_chunkOffset == _chunk.Length)
            {
                if (!LoadNextChunk())
                    return 0;
            }

            var count = Math.Min(buffer.Length, _chunk.Length - _chunkOffset);
            _chunk.AsSpan(_chunkOffset, count).CopyTo(buffer);
            _chunkOffset += count;
            _position += count;
            return count;
        }

        private bool LoadNextChunk()
        {
            // The worker is made on the first read, so building the stream costs no request.
            _worker ??= _apiClient.GetDocumentDownloadWorkerAsync(_document, CancellationToken.None).GetAwaiter().GetResult();
            if (_nextChunk >= _worker.PhysicalDocument.count)
                return false;

            _chunk = _worker.GetChunkDecryptedData(_nextChunk).GetAwaiter().GetResult();
            // Frees the prefetched encrypted bytes of the chunk just decrypted.
            _worker.ChunkComplete(_nextChunk);
            _nextChunk++;
            _chunkOffset = 0;
            return true;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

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
