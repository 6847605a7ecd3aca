/*
 * Publishes a group of single-member identity publishers as one identity. Its UPN is computed
 * lazily from the group's UpnAlg and cached. Changing the algorithm, or changing membership
 * through the methods here, clears the cache so the next read rebuilds the UPN. The UPN body is
 * built by concatenating each member's own body source in list order. Validation on serialization
 * requires every member to carry the same group fingerprint, and two counters record how many
 * members may be absent when decrypting or verifying.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using Solrovex.Crypto.Asymmetric;

namespace Solrovex.CoreDocuments
{
    public class GroupIdentityPublisher : IUpnBodySource, IIdentityPublisher
    {
        #region Construction

        protected GroupIdentityPublisher()
        {
        }

        public GroupIdentityPublisher(UpnAlg upnAlg, SolitaryIdentityPublishers identities)
        {
            UpnAlg = upnAlg;
            Identities = identities;
        }

        #endregion

        #region Properties (Superlative)

        /// <summary>
        /// Cached UPN; null means it must be regenerated on the next read.
        /// </summary>
        Upn _Upn;
        public Upn Upn
        {
            get
            {
                // The cached value is reused until ClearUpn or an UpnAlg change resets it; the 0
                // passed below is used for every generated group UPN.
                if (_Upn != null)
                    return _Upn;
                var bodyBuffer = UpnAlg.GenerateBody(this);
                _Upn = new Upn(UpnAlg, 0, bodyBuffer);
                return _Upn;
            }
        }

        /// <summary>
        /// Reading this may trigger UPN generation.
        /// </summary>
        public Locator GroupUpnFingerprint => Upn.Fingerprint;

        public bool IsGroup => true;

        public int IdentityCount => Identities.Count;

        /// <summary>
        /// This is the minimum time of all the identities and UPN algorithms.
        /// </summary>
        public virtual DateTime ExpirationTime
        {
            get
            {
                // With no members the start value stays MaxValue, so the result is just UpnAlg's
                // expiry.
                var expirationTime = DateTime.MaxValue;
                foreach (var identity in Identities)
                    if (identity.ExpirationTime < expirationTime)
                        expirationTime = identity.ExpirationTime;
                return KernelUtils.MinTime(expirationTime, UpnAlg.ExpirationTime);
            }
        }

        #endregion

        #region Properties

        private UpnAlg _UpnAlg;
        [Serialize]
        public UpnAlg UpnAlg
        {
            get => _UpnAlg;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _UpnAlg = value;
                // The UPN depends on the algorithm, so the cache is reset.
                _Upn = null;
            }
        }

        private SolitaryIdentityPublishers _Identities;
        /// <summary>
        /// Direct edits to this collection bypass ClearUpn; the member-changing methods below keep
        /// the cached UPN in step.
        /// </summary>
        [Serialize(ListItemName = "Identity")]
        public SolitaryIdentityPublishers Identities
        {
            get => _Identities;
            protected set { ValidationUtils.ObjectHasContent(value); _Identities = value; }
        }

        private bool _EncryptToGroup;
        [Serialize]
        public bool EncryptToGroup
        {
            get => _EncryptToGroup;
            set
            {
                _EncryptToGroup = value;
                // Turning group encryption off forces the missing-decryptor count back to zero,
                // which keeps that count's setter rule intact.
                if (!_EncryptToGroup)
                    _MissingGroupDecryptorCount = 0;
            }
        }

        private int _MissingGroupDecryptorCount;
        /// <summary>
        /// This count is the number of missing-member identities in the group that are
        /// not considered for encryption. It is settable if encrypting to a group and 
        /// zero otherwise.
        /// </summary>
        [Serialize]
        public int MissingGroupDecryptorCount
        {
            get => _MissingGroupDecryptorCount;
            set
            {
                // Assigning the current value always passes. Any other value requires
                // EncryptToGroup to be true first, so it must be enabled before a nonzero count is
                // set.
                if (_MissingGroupDecryptorCount != value && !EncryptToGroup)
                {
                    throw new ValidationException("You can change the number of missing decryptor solitary recipients only if a document is to be encrypted to a recipient group.");
                }
                _MissingGroupDecryptorCount = value;
            }
        }

        private int _MissingGroupSignerCount;
        /// <summary>
        /// This count is the number of missing-member identities in the group that are
        /// not considered as required for verification at verification time.
        /// </summary>
        [Serialize]
        public int MissingGroupSignerCount
        {
            get => _MissingGroupSignerCount;
            set => _MissingGroupSignerCount = value;
        }

        #endregion

        #region Methods (Serialization)

        /// <summary>
        /// Every member needs a non-null group fingerprint, and all of them must be equal. An empty
        /// group passes.
        /// </summary>
        protected virtual void Validate()
        {
            Locator groupUpnFingerprint = null;
            foreach (var identity in Identities)
            {
                var testUpnFingerprint = identity.Identity.GroupUpnFingerprint;
                if (testUpnFingerprint is null)
                    throw new ValidationException($"The group UPN fingerprint of the identity with the UPN \"{identity.Upn}\" of the group identity publisher with the group UPN fingerprint \"{GroupUpnFingerprint}\" is missing.");
                // The first member's fingerprint becomes the reference for all the others.
                if (groupUpnFingerprint is null)
                    groupUpnFingerprint = testUpnFingerprint;
                else if (!groupUpnFingerprint.Equals(testUpnFingerprint))
                    throw new ValidationException($"The group UPN fingerprints of the identities of the group identity publisher with the group UPN fingerprint \"{GroupUpnFingerprint}\" are different.");
            }
        }

        protected virtual void Serializing() => Validate();

        protected virtual void Deserialized() => Validate();

        #endregion

        #region Methods (IUpnBodySource)

        public void ClearUpn() => _Upn = null;

        #endregion

        /// <summary>
        /// Each member's body is written as a separate value in list order, so reordering members
        /// changes the bytes and the resulting UPN.
        /// </summary>
        public byte[] GetUpnBodySource()
        {
            var buffer = new BinaryNodeStream();
            foreach (var identity in Identities)
            {
                var identityBuffer = identity.Identity.GetUpnBodySource();
                buffer.WriteValue(identityBuffer);
            }
            return buffer.ToArray();
        }

        #region Methods (SolitaryIdentityPublisherList

        public SolitaryIdentityPublisher Find(Locator upnFingerprint)
        {
            return Identities.Find(upnFingerprint);
        }

        /// <summary>
        /// updateIfSameKey is handed to the collection to decide what happens when a member with
        /// the same key already exists.
        /// </summary>
        public void AddIdentity(SolitaryIdentityPublisher identity, bool updateIfSameKey)
        {
            Identities.Add(identity, updateIfSameKey);
            ClearUpn();
        }

        /// <summary>
        /// Members are added one at a time, and the cache is cleared once after the loop.
        /// </summary>
        public void AddIdentity(SolitaryIdentityPublishers identities, bool updateIfSameKey)
        {
            ValidationUtils.ObjectHasContent(identities, nameof(identities));
            foreach (var publicIdentity in identities)
                Identities.Add(publicIdentity, updateIfSameKey);
            ClearUpn();
        }

        /// <summary>
        /// Returns whatever the collection's Remove returns for that fingerprint; the cache is
        /// cleared either way.
        /// </summary>
        public SolitaryIdentityPublisher RemoveIdentity(Locator upnFingerprint)
        {
            var publicIdentity = Identities.Remove(upnFingerprint);
            ClearUpn();
            return publicIdentity;
        }

        public void ClearIdentities()
        {
            Identities.Clear();
            ClearUpn();
        }

        #endregion Methods (IPublicIdentityPublisherList)
    }
}
