/*
 * Common contract for asymmetric encryption and signing paddings, exposing the text encoding and
 * hash algorithm each scheme uses.
 */
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Asymmetric
{
    public interface IAsymmPaddingAlg : IImmutableAlgorithm, IExpirableAlgorithm, IDocument
    {
        TextEncoding TextEncoding
        {
            get;
        }

        HashAlg HashAlg
        {
            get;
        }
    }
}
