/*
 * Encrypts random data the way upload does and decrypts it through the real ChunkDecryptorV3
 * segment loop, with no server in between. It checks that the data comes back whole and that one
 * flipped bit is rejected.
 */
using ObreVia.Core.API.Cryptography;
using ObreVia.Core.API.Cryptography.Decryptors;
using ObreVia.Core.API.Models.Results;
using Org.BouncyCastle.Crypto;

namespace ObreVia.Core.Tests
{
    /// <summary>
    /// Upload encrypts a file chunk in 256 KiB blocks chained from GetStartIV; download decrypts
    /// it segment by segment from GetIV. Both sides must agree without a server in between.
    /// </summary>
    public class ChunkLayoutTests
    {
        /// <summary>
        /// This is 256 KiB. Each encrypted block is 16 bytes longer than its plain block, which is
        /// why the decryptor below is given a chunkSize of Block + 16.
        /// </summary>
        private const int Block = 262144;

        /// <summary>
        /// Serves the encrypted chunk from memory, so GetChunkDecryptedData runs its real segment
        /// loop.
        /// </summary>
        private class InMemoryDecryptor : ChunkDecryptorV3
        {
            private readonly byte[] _encrypted;

            public InMemoryDecryptor(byte[] key, byte[] encrypted)
                : base(null!, key, Guid.NewGuid(), new PhysicalDocument { count = 3, chunkSize = Block + 16, fileChunkSize = 10485760 }, CancellationToken.None)
            {
                _encrypted = encrypted;
            }

            /// <summary>
            /// Every chunk number gets the same buffer, which is enough because only one chunk is
            /// read.
            /// </summary>
            public override Task<byte[]> DownloadEncryptedChunk(int chunkNum) => Task.FromResult(_encrypted);
        }

        /// <summary>
        /// Cuts the data into Block-sized slices, with a shorter last slice, and encrypts each one.
        /// Every call gets the same iv object from GetStartIV for this chunk index.
        /// </summary>
        private static byte[] EncryptAsUpload(PayloadArrayEncryptor encryptor, byte[] data, int chunkIndex)
        {
            var iv = encryptor.GetStartIV(chunkIndex);
            var encrypted = new List<byte>();
            for (var done = 0; done < data.Length; done += Block)
            {
                var block = data.AsSpan(done, Math.Min(Block, data.Length - done)).ToArray();
                encrypted.AddRange(encryptor.EncryptFunc(block, iv).EncryptedData);
            }
            return encrypted.ToArray();
        }

        [Fact]
        public async Task EncryptedBlocksDecryptBackAndATamperedByteFails()
        {
            var key = new byte[32];
            Random.Shared.NextBytes(key);
            var data = new byte[3 * Block + 1000];
            Random.Shared.NextBytes(data);
            const int chunkIndex = 2;

            var encrypted = EncryptAsUpload(new PayloadArrayEncryptor(key), data, chunkIndex);
            // 3 full blocks plus a 1000-byte tail make 4 encrypted blocks, so the expected length
            // is 3 * 262144 + 1000 + 4 * 16 = 787496 bytes.
            Assert.Equal(data.Length + 4 * 16, encrypted.Length);

            var decrypted = await new InMemoryDecryptor(key, encrypted).GetChunkDecryptedData(chunkIndex);
            Assert.Equal(data, decrypted);

            // Flips one bit 5 bytes into the second encrypted block, which starts at Block + 16
            // because the first block grew by 16. Decryption must throw instead of returning
            // altered bytes.
            encrypted[Block + 16 + 5] ^= 1;
            await Assert.ThrowsAsync<InvalidCipherTextException>(() => new InMemoryDecryptor(key, encrypted).GetChunkDecryptedData(chunkIndex));
        }
    }
}
