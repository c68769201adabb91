/*
 * Encrypts payload segments with AES-GCM, 128-bit tags and a regrouped copy of the key. A caller
 * gets a chunk's starting IV from GetStartIV, then encrypts its segments in order with
 * EncryptFunc, passing each result's NextIV into the next call. NextIV is the same array that was
 * passed in, overwritten with the last 12 bytes of the output, which is the chain ChunkDecryptorV3
 * rebuilds when decrypting. BytesUploadedCallBack is kept for callers and never invoked in this
 * class.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Linq;

namespace ObreVia.Core.API.Cryptography
{
    public class EncryptFuncResult
    {
        public byte[] EncryptedData { get; private set; }
        public byte[] NextIV { get; private set; }
        public EncryptFuncResult(byte[] encryptedData, byte[] nextIV)
        {
            EncryptedData = encryptedData;
            NextIV = nextIV;
        }
    }

    public class PayloadArrayEncryptor
    {
        private readonly byte[] _key;
        private readonly byte[] _keyForEncryption;
        public BytesUploadCallBack BytesUploadedCallBack { get; private set; }
        public PayloadArrayEncryptor(byte[] key, BytesUploadCallBack bytesUploadedCallBack = null)
        {
            _key = key;
            _keyForEncryption = CryptoHelper.Regroup(_key);
            BytesUploadedCallBack = bytesUploadedCallBack;
        }
        /// <summary>
        /// The output is the data plus a 16-byte tag, so a 1000-byte segment gives 1016 bytes.
        /// </summary>
        public EncryptFuncResult EncryptFunc(byte[] data, byte[] iv)
        {
            try
            {
                var cipher = new GcmBlockCipher(new AesEngine());
                var para = new AeadParameters(new KeyParameter(_keyForEncryption), 128, iv);
                cipher.Init(true, para);
                var result = new byte[cipher.GetOutputSize(data.Length)];
                var incLen = cipher.ProcessBytes(data, 0, data.Length, result, 0);
                cipher.DoFinal(result, incLen);
                // Changes the caller's iv array in place, so anyone still holding it sees the next
                // IV.
                if (result.Length >= iv.Length)
                    Array.Copy(result, result.Length - iv.Length, iv, 0, iv.Length);
                return new EncryptFuncResult(result, iv);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uses the same layout as ChunkDecryptorV3.GetIV, so any chunk can be decrypted on its
        /// own; chunk 258 gives 02 01 00 00 followed by eight zeros.
        /// </summary>
        public byte[] GetStartIV(int chunkNum)
        {
            var iv = Enumerable.Repeat((byte)0, 12).ToArray();
            var chunkNumBytes = BitConverter.GetBytes(chunkNum);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(chunkNumBytes);
            Array.Copy(chunkNumBytes, iv, chunkNumBytes.Length);
            return iv;
        }
    }

    public delegate void BytesUploadCallBack(long bytesUploaded);
}
