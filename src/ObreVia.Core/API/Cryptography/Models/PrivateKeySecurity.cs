/*
 * Base64 salt and IV that GetPrivateKey uses to decrypt the private key.
 */
namespace ObreVia.Core.API.Cryptography.Models
{
    class PrivateKeySecurity
    {
        public string iv;
        public string salt;
    }
}
