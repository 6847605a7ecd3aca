/*
 * Abstract base for asymmetric algorithms whose byte sizes are derived from a subclass-supplied
 * bit size. Subclasses provide key handling, raw public and private key processing, padded
 * encryption and signing, and blinding. VerifyKeyPair checks that the two keys belong together by
 * sending random data through the public key and then the private key. Any failed check raises a
 * static event that is shared by every instance.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Asymmetric
{
    public abstract class AsymmAlg :
        IMutableAlgorithm,
        IDocument,
        IPortableType
    {
        #region IRegistrableAlgorithm

        public abstract DateTime ExpirationTime { get; }

        #endregion

        #region AsymmAlg

        #region UniversalNodeProperty

        public abstract int AlgSizeBits { get; }

        public int AlgSizeBytes
        {
            // Integer division, so 2048 bits gives 256 bytes; a bit count that is not a multiple
            // of 8 is truncated.
            get { return AlgSizeBits / 8; }
        }

        public int MaxProcessableSizeBytes
        {
            // One byte less than AlgSizeBytes, for example 255 for a 2048-bit algorithm.
            // VerifyKeyPair draws exactly this many random bytes.
            get { return AlgSizeBytes - 1; }
        }

        #endregion

        #region MethodFailedKeyVerification

        /// <summary>
        /// Static, so subscribers see failures from every instance. They receive the instance and
        /// the three buffers used in the check.
        /// </summary>
        public static event FailedAsymmKeyVerificationDelegate FailedKeyVerificationEvent;

        #endregion

        #region MethodKey

        public abstract bool HasPublicKey { get; }

        /// <summary>
        /// Subclasses call this from GetPublicAlg to fill a freshly created instance with this
        /// instance's public key.
        /// </summary>
        protected abstract void CopyPublicKeyTo(AsymmAlg asymmAlg);

        public abstract bool HasPrivateKey { get; }

        public abstract AsymmAlg GetPublicAlg();

        /// <summary>
        /// Throws ValidationException without a private key. Otherwise it returns true only if
        /// random data processed with the public key and then the private key comes back byte for
        /// byte equal.
        /// </summary>
        public bool VerifyKeyPair()
        {
            if (HasPrivateKey == false)
                throw new ValidationException("In order to verify a key pair, the private key must exist.");

            byte[] dataBytes = null;
            byte[] publicBytes = null;
            byte[] privateBytes = null;
            bool verified = false;

            try
            {
                dataBytes = EntropyPool.GetBytes(MaxProcessableSizeBytes, true);
                publicBytes = ProcessWithPublicKey(dataBytes, true);
                privateBytes = ProcessWithPrivateKey(publicBytes, false);
                // Left-pads with zero bytes to the length of dataBytes, so that the byte-wise
                // comparison below compares arrays of equal length.
                privateBytes = BufferUtils.PadBeginningWithZeros(privateBytes, dataBytes.Length);
                verified = BufferUtils.Equals(dataBytes, privateBytes);
            }
            finally
            {
                // The finally block also runs when a processing call throws. In that case verified
                // is still false, so the event fires with whatever buffers exist at that point
                // (later ones may be null), and the exception then propagates.
                if (verified == false && FailedKeyVerificationEvent != null)
                    FailedKeyVerificationEvent(this, dataBytes, publicBytes, privateBytes);
            }

            return verified;
        }

        #endregion

        #region MethodBodyNode

        public abstract void WriteUpnBodySource(BinaryNodeStream bns);

        #endregion

        #region MethodAsymm

        public abstract void GenerateKeyPair(LongOperationProgress lop);

        public abstract byte[] ProcessWithPrivateKey(byte[] buffer, bool hide);

        public abstract byte[] ProcessWithPublicKey(byte[] buffer, bool hide);

        public abstract byte[] DecryptData(byte[] buffer, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg);

        public abstract byte[] EncryptData(byte[] buffer, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg);

        public abstract byte[] SignData(byte[] buffer, IAsymmSigningPaddingAlg asymmSigningPaddingAlg);

        public abstract void VerifyDataSignature(byte[] buffer, byte[] signature, IAsymmSigningPaddingAlg asymmSigningPaddingAlg);

        #endregion

        #region MethodBlind

        /// <summary>
        /// Routine that generates the blinding configuration. The data that is to be blinded must be known, because
        /// it needs to be checked against the module of this <see cref="AsymmAlg"/> algorithm.
        /// </summary>
        /// <param name="buffer">The data that is to be blinded.</param>
        public abstract BlindingConfiguration GenerateBlindingConfiguration(byte[] buffer);

        /// <summary>
        /// Takes a configuration from GenerateBlindingConfiguration; Unblind is expected to be
        /// given the same configuration.
        /// </summary>
        public abstract byte[] Blind(byte[] buffer, BlindingConfiguration blindingConfiguration);

        public abstract byte[] Unblind(byte[] buffer, BlindingConfiguration blindingConfiguration);

        #endregion

        #endregion
    }
}
