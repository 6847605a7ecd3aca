using Solrovex.Crypto.Asymmetric;

namespace Solrovex.Crypto
{
    /// <summary>
    /// Delegate called when verification of an asymmetric key fails.
    /// </summary>
    public delegate void FailedAsymmKeyVerificationDelegate(AsymmAlg asymmAlg, byte[] buffer, byte[] encrypted, byte[] decrypted);
}
