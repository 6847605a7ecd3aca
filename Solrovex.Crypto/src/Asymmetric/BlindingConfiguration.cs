/*
 * Abstract blinding parameters: subclasses compare configurations and decide whether a value may
 * be blinded under a given asymmetric algorithm.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Crypto.Asymmetric.Math;

namespace Solrovex.Crypto.Asymmetric
{
    public abstract class BlindingConfiguration :
        IDocument,
        IPortableType
    {
        #region BlindingConfiguration

        public abstract bool Equals(BlindingConfiguration blindingConfiguration);

        public abstract bool IsAllowed(BigInteger bi, AsymmAlg asymmAlg);

        #endregion
    }
}
