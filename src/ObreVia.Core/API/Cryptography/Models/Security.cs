/*
 * Wrapped-key record read by DecryptDataKeyFromContentSecurity, which uses salt, key and keyIV.
 * The four-argument constructor takes iv, salt, keyIV, key in that order.
 */
namespace ObreVia.Core.API.Cryptography.Models
{
    public class Security
    {
        public string iv { get; set; }
        public string keyIV { get; set; }
        public string salt { get; set; }
        public string key { get; set; }

        public Security()
        {

        }

        public Security(string iv, string salt, string keyIV, string key)
        {
            this.iv = iv;
            this.keyIV = keyIV;
            this.salt = salt;
            this.key = key;
        }
    }
}
