/*
 * Hash choices for one-time-password HMACs, and an interface that computes one over given data.
 */
namespace ObreVia.Core.API.Utils.Totp
{
    public enum OtpHashMode
    {
        Sha1,
        Sha256,
        Sha512,
    }

    public interface IKeyProvider
    {
        byte[] ComputeHmac(OtpHashMode mode, byte[] data);
    }
}
