/*
 * Declares padding schemes that encrypt and decrypt byte buffers using a caller-supplied
 * asymmetric algorithm.
 */
using Solrovex.Kernel;

namespace Solrovex.Crypto.Asymmetric
{
    public interface IAsymmEncryptionPaddingAlg : IAsymmPaddingAlg, IImmutableAlgorithm
    {
        byte[] DecryptData(byte[] buffer, AsymmAlg asymmAlg);

        byte[] EncryptData(byte[] buffer, AsymmAlg asymmAlg);
    }
}
