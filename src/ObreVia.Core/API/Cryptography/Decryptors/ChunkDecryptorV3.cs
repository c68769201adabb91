/*
 * Decrypts chunk segments with AES-GCM and 128-bit tags, using the key bytes regrouped the same
 * way PayloadArrayEncryptor regroups them. A chunk's first IV is its number as four little-endian
 * bytes followed by eight zeros. After each segment the IV becomes that segment's last 12 bytes,
 * matching how EncryptFunc links the segments it produces.
 */
using System;
using System.Linq;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using ObreVia.Core.API.Models.Results;

namespace ObreVia.Core.API.Cryptography.Decryptors
{
    public class ChunkDecryptorV3 : AbstractChunkDecryptor
    {
        public ChunkDecryptorV3(ApiClient apiClient, byte[] key, Guid documentId, PhysicalDocument physicalDocument, CancellationToken cancellationToken)
            : base(apiClient, key, documentId, physicalDocument, cancellationToken)
        {
            // Regrouping must happen before any Decrypt call. The encryptor's own Regroup is used,
            // so the key matches the one it used.
            _key = CryptoHelper.Regroup(_key);
        }

        public override byte[] Decrypt(byte[] encryptedData, byte[] iv)
        {
            // For decryption GetOutputSize is the input length less the 16-byte tag. DoFinal
            // checks the tag and throws InvalidCipherTextException on a mismatch, and that
            // exception is not caught here.
            var cipher = new GcmBlockCipher(new AesEngine());
            var para = new AeadParameters(new KeyParameter(_key), 128, iv);
            cipher.Init(false, para);
            var result = new byte[cipher.GetOutputSize(encryptedData.Length)];
            var incLen = cipher.ProcessBytes(encryptedData, 0, encryptedData.Length, result, 0);
            cipher.DoFinal(result, incLen);

            // Writes the last 12 bytes of this segment's tag into the caller's iv array in place,
            // giving the IV for the next segment of the same chunk.
            if (encryptedData.Length >= iv.Length)
                Array.Copy(encryptedData, encryptedData.Length - iv.Length, iv, 0, iv.Length);

            return result;
        }

        /// <summary>
        /// Chunk 5 gives 05 00 00 00 followed by eight zeros; the reversal on big-endian hosts
        /// keeps the bytes little-endian on every platform.
        /// </summary>
        public override byte[] GetIV(int chunkNumber)
        {
            var iv = Enumerable.Repeat((byte)0, 12).ToArray();

            var chunkNumBytes = BitConverter.GetBytes(chunkNumber);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(chunkNumBytes);

            Array.Copy(chunkNumBytes, iv, chunkNumBytes.Length);

            return iv;
        }

    }
}
