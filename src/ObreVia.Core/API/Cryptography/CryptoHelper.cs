/*
 * Holds the symmetric and elliptic-curve steps that unwrap a user's private key and each content
 * key. GetPrivateKey stretches the password with PBKDF2 and decrypts the private key with AES-CCM.
 * PersistMetadata then saves that key and the public key pair as JSON in a process-wide concurrent
 * dictionary. Content keys are unwrapped by an ECDH multiply on secp384r1, a SHA-256 of the shared
 * point's coordinates, another PBKDF2 pass and an AES-CCM decrypt. The
 * DecryptDataKeyFromContentSecurity overload without a private key reads it from storage, so
 * PersistMetadata must run before it.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ObreVia.Core.API.Cryptography.Models;
using ObreVia.Core.API.Models.Results;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObreVia.Core.API.Cryptography
{
    public static class CryptoHelper
    {
        /// <summary>
        /// Shared by every caller in the process, with each value held as JSON text; it holds
        /// "publicKeys", "privateKey" and cached ECDH secrets keyed by concatenated public-key
        /// coordinates.
        /// </summary>
        private static ConcurrentDictionary<string, string> sessionStorage = new ConcurrentDictionary<string, string>();
        private static readonly string secureCurveName = "secp384r1";
        /// <summary>
        /// These sizes count 4-byte words, because Random multiplies by four: IVs come out as 12
        /// bytes, and salts and generated keys as 32 bytes; DeriveKey also asks for keySize * 4 =
        /// 32 bytes, an AES-256 key.
        /// </summary>
        private static readonly int ivSize = 3, keySize = 8, saltSize = 8;

        private static string DecryptString(byte[] key, byte[] cipherText, byte[] iv)
        {
            // A null from DecryptData, meaning any failure including a wrong key, is passed
            // through instead of being decoded.
            var output = DecryptData(key, cipherText, iv);
            return output == null ? null : Encoding.UTF8.GetString(output, 0, output.Length);
        }

        /// <summary>
        /// Decrypts AES-CCM data whose authentication tag sits at the end of cipherText. Every
        /// exception is swallowed, so a wrong key, tampered data or an unusable IV all give null
        /// rather than throwing.
        /// </summary>
        internal static byte[] DecryptData(byte[] key, byte[] cipherText, byte[] iv)
        {
            try
            {
                var cipher = CipherUtilities.GetCipher("AES/CCM/NoPadding");
                cipher.Init(false, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));
                var output = cipher.DoFinal(cipherText);
                return output;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The cache key is the exact X text followed by the Y text. Only the SHA-256 secret is
        /// cached, so PBKDF2 still runs with the given salt on every call.
        /// </summary>
        internal static byte[] MetadataSymmetricKey(byte[] salt, PublicKeyPair publicKeyPair)
        {
            var publicKeys = publicKeyPair.publicKeyX + publicKeyPair.publicKeyY;
            if (!SessionStorageTryGet(publicKeys, out byte[] secretBytes))
            {
                // Throws KeyNotFoundException if PersistMetadata has not yet stored "privateKey".
                var privateKey = SessionStorageGet<string>("privateKey");
                secretBytes = GetMetadataSecret(salt, publicKeyPair, privateKey);
                SessionStorageSave(publicKeys, secretBytes);
            }
            return DeriveKeyFromSecret(secretBytes, salt);
        }

        /// <summary>
        /// Parses the peer's coordinates and the private key as base-16 after dropping each
        /// string's first two characters, then multiplies the peer point by the private scalar
        /// (ECDH) and hashes the resulting coordinates with SHA-256 into a 32-byte secret.
        /// </summary>
        internal static byte[] GetMetadataSecret(byte[] salt, PublicKeyPair publicKeyPair, string privateKey)
        {
            var peerPoint = Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName(secureCurveName).Curve.CreatePoint(
                new Org.BouncyCastle.Math.BigInteger(publicKeyPair.publicKeyX.Substring(2), 16),
                new Org.BouncyCastle.Math.BigInteger(publicKeyPair.publicKeyY.Substring(2), 16));
            var privateScalar = new Org.BouncyCastle.Math.BigInteger(privateKey.Substring(2), 16);
            var sharedPoint = peerPoint.Multiply(privateScalar);
            // Converts the point to affine form so that XCoord and YCoord are the real x and y;
            // projective values would give a different hash from the peer's.
            sharedPoint = sharedPoint.Normalize();
            // ToString(16) writes no leading zeros, so a coordinate that begins with a zero nibble
            // gives shorter text, and the other side must hash exactly the same text.
            var msg = ConcatSecret(sharedPoint.XCoord.ToBigInteger().ToString(16), sharedPoint.YCoord.ToBigInteger().ToString(16));
            var digest = new Sha256Digest();
            digest.BlockUpdate(msg, 0, msg.Length);
            byte[] result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        /// <summary>
        /// Joins the two hex texts with no separator and takes their UTF-8 bytes; for example "1a"
        /// and "ff" become the four bytes of "1aff".
        /// </summary>
        private static byte[] ConcatSecret(string pointX, string pointY)
        {
            // we used to encode as hex but newer version of crypto-js does not allow encodeing 16bit hex numbers that start with 0000 so now we encode as string as below
            return Encoding.UTF8.GetBytes(pointX + pointY);
        }

        /// <summary>
        /// PBKDF2 through Rfc2898DeriveBytes, which uses HMAC-SHA1 with this constructor; it
        /// returns 32 bytes.
        /// </summary>
        private static byte[] DeriveKey(byte[] secret, byte[] salt, int iterations)
        {
            return new Rfc2898DeriveBytes(secret, salt, iterations).GetBytes(keySize * 4);
        }

        private static byte[] DeriveKeyFromPassword(byte[] password, byte[] salt)
        {
            // Password keys use 4096 iterations, and the matching encryptor must use the same
            // count.
            return DeriveKey(password, salt, 4096);
        }

        private static byte[] DeriveKeyFromSecret(byte[] secret, byte[] salt)
        {
            // ECDH secrets use 1000 iterations, fewer than password keys; both sides must agree on
            // this count.
            return DeriveKey(secret, salt, 1000);
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a missing key, and the value is
        /// deserialized again from JSON on each call.
        /// </summary>
        internal static T SessionStorageGet<T>(string key)
        {
            return JsonConvert.DeserializeObject<T>(sessionStorage[key]);
        }

        /// <summary>
        /// Stores value unchanged, so it must already be JSON text, or later reads through
        /// SessionStorageGet fail to deserialize it.
        /// </summary>
        private static void RestoreSessionStorage(string key, string value)
        {
            sessionStorage[key] = value;
        }

        private static void SessionStorageSave<T>(string key, T value)
        {
            // Newtonsoft writes a byte[] as a base64 JSON string and a string as a quoted JSON
            // string, so reads must deserialize back to the same type.
            var serializedValue = JsonConvert.SerializeObject(value);
            sessionStorage.AddOrUpdate(key, serializedValue, (k, v) => serializedValue);
        }

        /// <summary>
        /// Returns false with value null when the key is absent; the class constraint is what lets
        /// value default to null.
        /// </summary>
        private static bool SessionStorageTryGet<T>(string key, out T value) where T : class
        {
            value = null;
            if (sessionStorage.ContainsKey(key))
            {
                value = JsonConvert.DeserializeObject<T>(sessionStorage[key]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The password's UTF-8 bytes go through 4096 PBKDF2 rounds with the stored salt, and the
        /// result decrypts privateKeyData with AES-CCM and the stored IV. A wrong password fails
        /// the tag check, DecryptString returns null, and a plain Exception is thrown.
        /// </summary>
        public static string GetPrivateKey(MetadataModel metadata, string password)
        {
            var privateKeySecurity = metadata.privateKeySecurity.Base64ToObject<PrivateKeySecurity>();
            var derivedKey = DeriveKeyFromPassword(Encoding.UTF8.GetBytes(password), privateKeySecurity.salt.Base64ToData());
            var privateKey = DecryptString(derivedKey, metadata.privateKeyData.Base64ToData(), privateKeySecurity.iv.Base64ToData());
            if (privateKey == null)
                throw new Exception("Exception raised in {0}:\nDecryptString returned null");
            return privateKey;
        }

        public static void PersistMetadata(MetadataModel metadata, string password)
        {
            // GetPrivateKey runs first, so a wrong password throws before anything is stored.
            var privateKey = GetPrivateKey(metadata, password);
            SessionStorageSave("publicKeys", new PublicKeyPair(metadata.publicKeyX, metadata.publicKeyY));
            SessionStorageSave("privateKey", privateKey);
        }

        /// <summary>
        /// size counts 4-byte words, so Random(3) returns 12 bytes; each call creates its own
        /// SecureRandom.
        /// </summary>
        internal static byte[] Random(int size)
        {
            var rand = new SecureRandom();
            var random = new byte[size * 4];
            rand.NextBytes(random);
            return random;
        }

        internal static byte[] GenerateSalt()
        {
            return Random(saltSize);
        }

        internal static byte[] GenerateIV()
        {
            return Random(ivSize);
        }

        internal static byte[] GenerateKey()
        {
            return Random(keySize);
        }

        /// <summary>
        /// Does the reverse of DecryptData: the output is the ciphertext with the CCM tag appended,
        /// so it is longer than pt. Unlike DecryptData, exceptions here propagate.
        /// </summary>
        internal static byte[] EncryptData(byte[] key, byte[] pt, byte[] iv)
        {
            var cipher = CipherUtilities.GetCipher("AES/CCM/NoPadding");
            cipher.Init(true, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));
            var output = cipher.DoFinal(pt);
            return output;
        }

        public static byte[] EncryptString(byte[] key, string pt, byte[] iv)
        {
            return EncryptData(key, Encoding.UTF8.GetBytes(pt), iv);
        }

        /// <summary>
        /// Turns 01 02 03 04 05 06 07 08 into 04 03 02 01 08 07 06 05. The key length must be a
        /// multiple of four, or key[c + 3] reads past the end and throws IndexOutOfRangeException.
        /// </summary>
        internal static byte[] Regroup(byte[] key)
        {
            var regroupedKey = new List<byte>();
            // reverse the groups of bytes,
            for (int c = 0; c < key.Length; c += 4)
            {
                regroupedKey.Add(key[c + 3]);
                regroupedKey.Add(key[c + 2]);
                regroupedKey.Add(key[c + 1]);
                regroupedKey.Add(key[c]);
            }
            return regroupedKey.ToArray();
        }

        /// <summary>
        /// Computes the ECDH secret from the private key given here each time, without reading or
        /// filling the session cache; it returns null when the wrapped key fails to decrypt.
        /// </summary>
        public static byte[] DecryptDataKeyFromContentSecurity(string contentSecurity, PublicKeyPair publicKeyPair, string privateKey)
        {
            var keyChainObject = contentSecurity.Base64ToObject<Security>();
            var salt = keyChainObject.salt.Base64ToData();
            var secret = GetMetadataSecret(salt, publicKeyPair, privateKey);
            var derivedKey = DeriveKeyFromSecret(secret, salt);
            var decryptedKey = DecryptData(derivedKey, keyChainObject.key.Base64ToData(), keyChainObject.keyIV.Base64ToData());
            return decryptedKey;
        }

        /// <summary>
        /// Takes the private key from session storage and reuses the cached secret for this key
        /// pair; it returns null when the wrapped key fails to decrypt.
        /// </summary>
        public static byte[] DecryptDataKeyFromContentSecurity(string contentSecurity, PublicKeyPair publicKeyPair)
        {
            var keyChainObject = contentSecurity.Base64ToObject<Security>();
            return DecryptData(MetadataSymmetricKey(keyChainObject.salt.Base64ToData(), publicKeyPair),
                keyChainObject.key.Base64ToData(), keyChainObject.keyIV.Base64ToData());
        }

    }
}
