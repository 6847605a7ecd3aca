/*
 * Holds the data for a symmetric channel between an initiator and a recipient: both parties'
 * fingerprints, a document expiration, and a random key drawn from EntropyPool at construction.
 * The fingerprints and the expiration carry speckle filter attributes, so
 * Sheaf.CollectSpeckleFilters exposes them as queryable values, while the key is only serialized.
 * ExpirationTime folds the document expiration into the inherited one. GetPublicSession produces a
 * reduced copy that carries the locator, the expiration and the key, but no fingerprints.
 */
using System;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    // This document encompasses all the required data to establish a symmetric communication channel between two parties:
    // the initiator of the handshake and the receiver, by filling the various fields of the document and putting it in a storehouse
    // which is accessible to both parties.
    public class InteractionSession: Sheaf, IInitiatorUpnFingerprintContainer, IRecipientUpnFingerprintContainer, IExpirableDocument
    {
        public const string InitiatorUpnFingerprintFilterIdentifier = "InteractionSession.InitiatorUpnFingerprint#4";
        public const string RecipientUpnFingerprintFilterIdentifier = "InteractionSession.RecipientUpnFingerprint#5";
        public const string DocumentExpirationTimeFilterIdentifier = "InteractionSession.DocumentExpirationTime#6";


        private Locator _InitiatorUpnFingerprint;
		private Locator _RecipientUpnFingerprint;
        /// <summary>
        /// Starts at DateTime.MaxValue, so a session built by the parameterless constructor never
        /// expires through ExpirationTime until a value is set.
        /// </summary>
        private DateTime _DocumentExpirationTime = DateTime.MaxValue;
        private byte[] _SymmEncryptionKey;
		
		
		
		protected InteractionSession(): base()
        {
        }
		
		
		public InteractionSession(
			Locator instanceLocator,
			Locator initiatorUpnFingerprint,
			Locator recipientUpnFingerprint,
            DateTime documentExpirationTime,
			int symmEncryptionKeySize
			): base(instanceLocator)
        {
            this.InitiatorUpnFingerprint = initiatorUpnFingerprint;
            this.RecipientUpnFingerprint = recipientUpnFingerprint;
            this.DocumentExpirationTime = documentExpirationTime;

            // Zero or negative sizes fall back to 32 bytes. Any other size goes straight to
            // EntropyPool and then to the setter's check against the bounds 16 and 128.
            if (symmEncryptionKeySize <= 0)
                symmEncryptionKeySize = 32;
            this.SymmEncryptionKey = EntropyPool.GetBytes(symmEncryptionKeySize, true);
		}


        public override DateTime ExpirationTime
        {
            get
            {
                // The earlier of the two times wins. Sheaf returns MaxValue, so unless a class in
                // between overrides it, the result is simply DocumentExpirationTime.
                return KernelUtils.MinTime(base.ExpirationTime, this.DocumentExpirationTime);
            }
        }

		[Serialize]
        [SpeckleFilter(InteractionSession.InitiatorUpnFingerprintFilterIdentifier)]
        public Locator InitiatorUpnFingerprint
        {
            get { return this._InitiatorUpnFingerprint; }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(InitiatorUpnFingerprint));
                this._InitiatorUpnFingerprint = value;
			}
		}

		[Serialize]
        [SpeckleFilter(InteractionSession.RecipientUpnFingerprintFilterIdentifier)]
        public Locator RecipientUpnFingerprint
        {
			get { return this._RecipientUpnFingerprint;  }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(RecipientUpnFingerprint));
                this._RecipientUpnFingerprint = value;
			}
		}

        [Serialize]
        [SpeckleFilter(DocumentExpirationTimeFilterIdentifier)]
        public DateTime DocumentExpirationTime
        {
            get { return this._DocumentExpirationTime; }
            protected set { this._DocumentExpirationTime = value; }
        }


        [Serialize]
        public byte[] SymmEncryptionKey
        {
            get { return this._SymmEncryptionKey; }
			protected set
            {
                ValidationUtils.Array(value, 16, 128, nameof(SymmEncryptionKey));
                this._SymmEncryptionKey = value;
			}
		}


        /// <summary>
        /// The copy gets its own new CreationTime rather than this one's. Its key property refers
        /// to the same array object as this session's.
        /// </summary>
        public virtual InteractionSession GetPublicSession()
        {
            InteractionSession result = new InteractionSession();
            result.InstanceLocator = this.InstanceLocator;
            result.DocumentExpirationTime = this.DocumentExpirationTime;
            result.SymmEncryptionKey = this.SymmEncryptionKey;

            return result;
        }
    }
}
