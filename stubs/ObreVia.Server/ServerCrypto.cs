// Part of the stand-in ObreVia backend (stubs/ObreVia.Server): the key handling a real server
// does for the client, written from what ApiClient and CryptoHelper read. Keys are EC points on
// secp384r1 written as "0x" + hex; wrapped keys use AES-CCM, file content AES-GCM in 256 KiB
// blocks whose nonces chain from one block to the next.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace ObreVia.Server
{
    public record EcKey(string PrivateKey, string X, string Y);

    public static class ServerCrypto
    {
        /// <summary>Plaintext bytes of one encryption block; each block gains a 16-byte tag.</summary>
        public const int Block = 262144;

        private static readonly Org.BouncyCastle.Asn1.X9.X9ECParameters curve = SecNamedCurves.GetByName("secp384r1");
        private static readonly SecureRandom random = new SecureRandom();

        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            random.NextBytes(bytes);
            return bytes;
        }

        public static EcKey NewKey()
        {
            BigInteger d;
            do
            {
                d = new BigInteger(curve.N.BitLength, random);
            }
            while (d.SignValue == 0 || d.CompareTo(curve.N) >= 0);
            var q = curve.G.Multiply(d).Normalize();
            return new EcKey("0x" + d.ToString(16), "0x" + q.XCoord.ToBigInteger().ToString(16), "0x" + q.YCoord.ToBigInteger().ToString(16));
        }

        /// <summary>
        /// SHA-256 over the text of the shared point's coordinates, lowercase hex with no padding,
        /// which is what the client hashes on its side.
        /// </summary>
        public static byte[] SharedSecret(string privateKey, string x, string y)
        {
            var point = curve.Curve.CreatePoint(new BigInteger(x.Substring(2), 16), new BigInteger(y.Substring(2), 16));
            var shared = point.Multiply(new BigInteger(privateKey.Substring(2), 16)).Normalize();
            var text = shared.XCoord.ToBigInteger().ToString(16) + shared.YCoord.ToBigInteger().ToString(16);
            return SHA256.HashData(Encoding.UTF8.GetBytes(text));
        }

        public static byte[] DeriveKey(byte[] secret, byte[] salt, int iterations)
        {
            return Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, HashAlgorithmName.SHA1, 32);
        }

        private static byte[] Ccm(bool encrypt, byte[] key, byte[] data, byte[] iv)
        {
            var cipher = CipherUtilities.GetCipher("AES/CCM/NoPadding");
            cipher.Init(encrypt, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));
            return cipher.DoFinal(data);
        }

        private static string ToBase64Json(object value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)));
        }

        /// <summary>
        /// Wraps a data key for the holder of a secret: a fresh salt, a key derived from the
        /// secret in 1000 rounds, and AES-CCM. Returned as Base64 of the JSON the client reads.
        /// </summary>
        public static string WrapKey(byte[] secret, byte[] dataKey)
        {
            var salt = RandomBytes(32);
            var keyIV = RandomBytes(12);
            var wrapped = Ccm(true, DeriveKey(secret, salt, 1000), dataKey, keyIV);
            return ToBase64Json(new { keyIV = Convert.ToBase64String(keyIV), salt = Convert.ToBase64String(salt), key = Convert.ToBase64String(wrapped) });
        }

        /// <summary>
        /// A private key sealed under a password (4096 rounds), in the metadata shape the login
        /// answer and the tenant's anonymous key use.
        /// </summary>
        public static object SealPrivateKey(EcKey key, string password)
        {
            var salt = RandomBytes(32);
            var iv = RandomBytes(12);
            var data = Ccm(true, DeriveKey(Encoding.UTF8.GetBytes(password), salt, 4096), Encoding.UTF8.GetBytes(key.PrivateKey), iv);
            return new
            {
                privateKeyData = Convert.ToBase64String(data),
                privateKeySecurity = ToBase64Json(new { iv = Convert.ToBase64String(iv), salt = Convert.ToBase64String(salt) }),
                publicKeyX = key.X,
                publicKeyY = key.Y,
            };
        }

        /// <summary>
        /// The client's key words are byte-reversed in groups of four before AES-GCM is keyed.
        /// </summary>
        private static byte[] Regroup(byte[] key)
        {
            var result = new byte[key.Length];
            for (var i = 0; i < key.Length; i += 4)
            {
                for (var j = 0; j < 4; j++)
                {
                    result[i + j] = key[i + 3 - j];
                }
            }
            return result;
        }

        /// <summary>The first nonce of file chunk n: n little-endian in the first four of 12 bytes.</summary>
        private static byte[] StartIV(int chunkIndex)
        {
            var iv = new byte[12];
            BitConverter.GetBytes(chunkIndex).CopyTo(iv, 0);
            return iv;
        }

        private static byte[] Gcm(bool encrypt, byte[] key, byte[] data, byte[] iv)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, iv));
            var output = new byte[cipher.GetOutputSize(data.Length)];
            var length = cipher.ProcessBytes(data, 0, data.Length, output, 0);
            cipher.DoFinal(output, length);
            return output;
        }

        /// <summary>
        /// Encrypts one file chunk block by block; each block's last 12 ciphertext bytes are the
        /// next block's nonce.
        /// </summary>
        public static byte[] EncryptChunk(byte[] contentKey, ReadOnlySpan<byte> plain, int chunkIndex)
        {
            var key = Regroup(contentKey);
            var iv = StartIV(chunkIndex);
            using var output = new MemoryStream();
            for (var done = 0; done < plain.Length; done += Block)
            {
                var encrypted = Gcm(true, key, plain.Slice(done, Math.Min(Block, plain.Length - done)).ToArray(), iv);
                iv = encrypted[^12..];
                output.Write(encrypted);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reverses EncryptChunk with segments of the stored chunk size; a wrong key throws.
        /// </summary>
        public static byte[] DecryptChunk(byte[] contentKey, byte[] encrypted, int chunkIndex, int segmentSize)
        {
            var key = Regroup(contentKey);
            var iv = StartIV(chunkIndex);
            using var output = new MemoryStream();
            for (var done = 0; done < encrypted.Length; done += segmentSize)
            {
                var segment = encrypted[done..Math.Min(done + segmentSize, encrypted.Length)];
                output.Write(Gcm(false, key, segment, iv));
                iv = segment[^12..];
            }
            return output.ToArray();
        }
    }
}
