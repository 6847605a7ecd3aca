using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;

namespace Solrovex.Crypto
{
    /// <summary>
    /// Interface creating interraction with broad range of cryptography alghoritms.
    /// </summary>
    public interface ICryptoAlgorithmPool
    {
        /// <summary>
        /// Obtains new entropy algorithm.
        /// </summary>
        /// <returns> New instance of <see cref="EntropyAlg"/>class. </returns>
        EntropyAlg GetEntropyAlg();

        /// <summary>
        /// Obtains new hasg algorithm.
        /// </summary>
        /// <returns> New instance of <see cref="HashAlg"/>class. </returns>
        HashAlg GetHashAlg();

        /// <summary>
        /// Obtains new message authentication algorithm.
        /// </summary>
        /// <returns> New instance of <see cref="MacAlg"/>class. </returns>
        MacAlg GetMacAlg();

        /// <summary>
        /// Returns a new instance of symmetric padding.
        /// </summary>
        /// <returns> New instance of <see cref="SymmPaddings"/>class. </returns>
        SymmPaddings GetSymmPadding();

        /// <summary>
        /// Returns cipher chaining mode.
        /// </summary>
        /// <returns> New instance of <see cref="SymmChainings"/>class. </returns>
        SymmChainings GetSymmChaining();

        /// <summary>
        /// Returns a new instance of symmetric algorithm.
        /// </summary>
        /// <returns> New instance of <see cref="SymmAlg"/>class. </returns>
        SymmAlg GetSymmAlg();

        /// <summary>
        /// Returns a new instance of asymmetric encryption padding.
        /// </summary>
        /// <returns> New instance of <see cref="IAsymmEncryptionPaddingAlg"/>class. </returns>
        IAsymmEncryptionPaddingAlg GetAsymmEncryptionPadding();
        /// <summary>
        /// Returns a new instance of asymmetric signing padding.
        /// </summary>
        /// <returns> New instance of <see cref="IAsymmSigningPaddingAlg"/>class. </returns>
        IAsymmSigningPaddingAlg GetAsymmSigningPadding();

        /// <summary>
        /// Returns an instance of asymmetric algorithm.
        /// </summary>
        /// <returns> New instance of <see cref="AsymmAlg"/>class. </returns>
        AsymmAlg GetAsymmAlg(AlgorithmSecurityLevel algorithmSecurityLevel);

        /// <summary>
        /// Generates a new instance of asymmetric algorithm.
        /// </summary>
        /// <returns> New instance of <see cref="AsymmAlg"/>class. </returns>
        AsymmAlg GenerateAsymmAlg(AlgorithmSecurityLevel algorithmSecurityLevel, LongOperationProgress lop);
    }
}
