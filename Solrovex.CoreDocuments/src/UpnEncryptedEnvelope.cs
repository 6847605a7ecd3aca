using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>Encloses an UpnPackage in an SymmEncryptedEnvelope.</summary>
    public class UpnEncryptedEnvelope
      : SymmEncryptedEnvelope, IRecipientUpnFingerprintContainer
    {
        #region Instance values

        private Locator _RecipientUpnFingerprint = null;

        #endregion


        #region Construction

        /// <summary>For serialization.</summary>
        protected UpnEncryptedEnvelope()
          : base()
          {
            return;
        }

        /// <summary>Encloses an UpnPackage in an SymmEncryptedEnvelope.</summary>
        /// <param name="instanceLocator">The instance locator.</param>
        /// <param name="macAlg">The authenticator tag algorithm.</param>
        /// <param name="compressionAlg">The symmetric compression algorithm.</param>
        /// <param name="symmAlg">The symmetric encryption algorithm.</param>
        /// <param name="passwordBlenderAlg">The symmetric password blender algorithm.</param>
        /// <param name="recipientUpnFingerprint">The recipient UPN.</param>
        /// <exception cref="ArgumentInvalidException">Thrown when one or more arguments
        /// have invalid values.</exception>
        public UpnEncryptedEnvelope(Locator instanceLocator, MacAlg macAlg,
          CompressionAlg compressionAlg, SymmAlg symmAlg, PasswordBlenderAlg passwordBlenderAlg,
          Locator recipientUpnFingerprint)
          : base(instanceLocator, macAlg, compressionAlg, symmAlg, passwordBlenderAlg)
        {
            // Assigned through the setter so a null or empty fingerprint is rejected while the
            // envelope is being built.
            RecipientUpnFingerprint = recipientUpnFingerprint;

            return;
        }

        #endregion


        #region Properties

        /// <summary>Gets the recipient Upn fingerprint. It is needed to make this document
        /// unique.</summary>
        [Serialize]
        public Locator RecipientUpnFingerprint
          {
            get
            { return _RecipientUpnFingerprint; }
            protected set
            {
                // The fingerprint makes the envelope unique, so it may never be null or empty.
                ValidationUtils.ObjectHasContent(value, nameof(RecipientUpnFingerprint));
                _RecipientUpnFingerprint = value;
            }
        }

        #endregion
    }
}
