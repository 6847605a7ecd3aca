/*
 * Presents a single public identity through the same publisher contract as a group. The
 * group-related answers are fixed: not a group, one identity, no group encryption and zero missing
 * members. The wrapped identity must not contain a private key.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using Solrovex.Crypto.Asymmetric;

namespace Solrovex.CoreDocuments
{
	public class SolitaryIdentityPublisher : IIdentityPublisher
	{
        #region Construction

        protected SolitaryIdentityPublisher()
        {
        }

        public SolitaryIdentityPublisher(PublicIdentity publicIdentity)
        {
            Identity = publicIdentity;
        }

        #endregion

        #region Properties (Superlative)

        public UpnAlg UpnAlg => Identity.UpnAlg;

        public Upn Upn => Identity.Upn;

        public Locator GroupUpnFingerprint => Identity.GroupUpnFingerprint;

        public bool IsGroup => false;

        public int IdentityCount => 1;

        /// <summary>
        /// Builds a new one-element list on every read, so changing it has no effect on this
        /// publisher.
        /// </summary>
        public SolitaryIdentityPublishers Identities =>
            new SolitaryIdentityPublishers(new SolitaryIdentityPublisher[] { this });

        public bool EncryptToGroup => false;

        public int MissingGroupDecryptorCount => 0;

        public int MissingGroupSignerCount => 0;

        public virtual DateTime ExpirationTime => Identity.ExpirationTime;

        #endregion

        #region Properties

        private PublicIdentity _Identity;
        [Serialize]
        public PublicIdentity Identity
        {
            get => _Identity;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                // Identities holding a private key are rejected.
                if (value.HasPrivateKey)
                {
                    throw new ValidationException($"The public identity with the UPN \"{value.Upn}\" contains the private key.");
                }
                _Identity = value;
            }
        }

        #endregion

        #region Methods (Upn)

        public SolitaryIdentityPublisher Find(Locator upnFingerprint)
        {
            // Returns this publisher when the fingerprint matches its own UPN, otherwise null.
            return Upn.Fingerprint.Equals(upnFingerprint) ? this : null;
        }

        #endregion
    }
}
