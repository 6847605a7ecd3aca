using System;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>The stamp asserts that the contained documents were sent by their
    /// <see cref="Document.Author"/> values and include timing information about when each
    /// user has completed some necessary operations to prepare the documents for processing.
    /// When a document has at least one stamp, the document timing information is more reliable.</summary>
    /// <remarks><para>Documents with this type of stamps
    /// can be sent only to their recipients.</para></remarks>
    public class StampWithRecipient
      : Stamp, IInitiatorUpnFingerprintContainer, IRecipientUpnFingerprintContainer
    {
        #region Constants

        /// <summary>Defines filter for serialization of <see cref="InitiatorUpnFingerprint"/>.
        /// </summary>
        public const string InitiatorUpnFingerprintFilterIdentifier
          = "StampWithRecipient.InitiatorUpnFingerprint#6";

        /// <summary>Defines filter for serialization of <see cref="RecipientUpnFingerprint"/>.
        /// </summary>
        public const string RecipientUpnFingerprintFilterIdentifier
          = "StampWithRecipient.RecipientUpnFingerprint#7";

        #endregion


        #region Construction

        /// <summary>For serialization.</summary>
        protected StampWithRecipient()
          : base()
          {
            return;
        }

        /// <summary>The stamp asserts that the contained documents were sent by their
        /// <see cref="Document.Author"/> values and include timing information about when each
        /// user has completed some necessary operations to prepare the documents for processing.
        /// When a document has at least one stamp, the document timing information is more reliable.</summary>
        /// <remarks><para>Documents with this type of stamps
        /// can be sent only to their recipients.</para></remarks>
        /// <param name="instanceLocator">The instance locator.</param>
        /// <param name="hashAlg">The hashing algorithm.</param>
        /// <param name="hashSerializer">The hashing serializer.</param>
        /// <param name="documentExpirationTime">The absolute time moment of document expiration.
        /// <see cref="DateTime.MaxValue"/> when no expiration.</param>
        /// <param name="cost">The number of trailing <c>0</c> bits that the hash must have.</param>
        /// <param name="initiatorUpnFingerprint">The initiator UPN fingerprint.</param>
        /// <param name="recipientUpnFingerprint">The recipient UPN fingerprint.</param>
        public StampWithRecipient(Locator instanceLocator, HashAlg hashAlg,
          IHashSerializer hashSerializer, DateTime documentExpirationTime, int cost,
          Locator initiatorUpnFingerprint, Locator recipientUpnFingerprint)
          : base(instanceLocator, hashAlg, hashSerializer, documentExpirationTime, cost)
          {
            // Initiator and recipient are validated in the same way, so both must be present for a
            // recipient stamp.
            InitiatorUpnFingerprint = initiatorUpnFingerprint;
            RecipientUpnFingerprint = recipientUpnFingerprint;

            return;
        }

        #endregion


        #region Instance values

        private Locator _InitiatorUpnFingerprint = default(Locator);

        private Locator _RecipientUpnFingerprint = default(Locator);

        #endregion


        #region Properties

        /// <summary>Gets the initiator UPN fingerprint. The stamping user is identified by this value.</summary>
        [Serialize]
        [SpeckleFilter("StampWithRecipient.InitiatorUpnFingerprint#6")]
        public Locator InitiatorUpnFingerprint
        {
            get { return _InitiatorUpnFingerprint; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(InitiatorUpnFingerprint));
                _InitiatorUpnFingerprint = value;
            }
        }

        /// <summary>Gets the recipient UPN fingerprint.</summary>
        [Serialize]
        [SpeckleFilter("StampWithRecipient.RecipientUpnFingerprint#7")]
        public Locator RecipientUpnFingerprint
        {
            get { return _RecipientUpnFingerprint; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(RecipientUpnFingerprint));
                _RecipientUpnFingerprint = value;
            }
        }

        #endregion
    }
}
