/*
 * Immutable EC public key coordinates as hex text; GetMetadataSecret skips each string's first two
 * characters when parsing.
 */
namespace ObreVia.Core.API.Cryptography.Models
{
    public class PublicKeyPair
    {
        public readonly string publicKeyX;
        public readonly string publicKeyY;

        public PublicKeyPair(string publicKeyX, string publicKeyY)
        {
            this.publicKeyX = publicKeyX;
            this.publicKeyY = publicKeyY;
        }
    }
}
