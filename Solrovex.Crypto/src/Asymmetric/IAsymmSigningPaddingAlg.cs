/*
 * Declares padding schemes that sign byte buffers and check signatures against them using a
 * caller-supplied asymmetric algorithm.
 */
using Solrovex.Kernel;

namespace Solrovex.Crypto.Asymmetric
{
    public interface IAsymmSigningPaddingAlg : IAsymmPaddingAlg, IImmutableAlgorithm
    {
        byte[] SignData(byte[] buffer, AsymmAlg asymmAlg);

        void VerifyDataSignature(byte[] buffer, byte[] signature, AsymmAlg asymmAlg);
    }
}
