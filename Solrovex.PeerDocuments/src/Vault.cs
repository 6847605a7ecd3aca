/*
 * Holds this peer's private side: a randomly generated root secret, the private processing
 * identity and the Appendix describing the peer. The local UPN, its fingerprint, the entity name
 * and the expiry are computed from the identity and the appendix rather than stored. From these
 * the vault produces UPN sets, a solitary identity publisher, and a signed Presenter, optionally
 * stripped of personal identity and physical address. The collection methods register the private
 * identity under the vault's own locator.
 */
using System;
using System.Collections.Generic;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;
using Solrovex.Serialization;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Cloning;

namespace Solrovex.PeerDocuments
{
    public class Vault: Sheaf, ILocallyNamedPrivateProcessingIdentitySheaf, ILocalUpnFingerprintContainer, INamedEntity
    {
        #region Private/protected fields...
        byte[] _RootSecret;

        PrivateIdentity _ProcessingIdentity;
        Appendix _Appendix;

        string _PrivateNote;
        #endregion

        #region Constructors and destructor...

        /// <summary>
        /// CTOR.
        /// </summary>
        protected Vault() : base()
        {

        }

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="instanceLocator"></param>
        /// <param name="rootSecretSize"></param>
        /// <param name="processingIdentity"></param>
        public Vault(Locator instanceLocator, int rootSecretSize, PrivateIdentity processingIdentity, Appendix appendix): base(instanceLocator)
        {
            // A non-positive size falls back to 32, so passing 0 yields a 32-byte secret; positive
            // sizes go unchanged to the RootSecret setter, which checks the array against the
            // bounds 16 and 128.
            if (rootSecretSize <= 0)
                rootSecretSize = 32;
            this.RootSecret = Crypto.EntropyPool.GetBytes(rootSecretSize, true);
            this.ProcessingIdentity = processingIdentity;
            this.Appendix = appendix;
        }
        #endregion

        #region Public properties...
        public Upn LocalUpn
        {
            get
            {
                return ProcessingIdentity.Upn;
            }
        }

        public const string LocalUpnFingerprintFilterIdentifier = "Sheaf.ProcessingIdentityUpnFingerprint#3";
        [SpeckleFilter(LocalUpnFingerprintFilterIdentifier)]
        public Locator LocalUpnFingerprint
        {
            get
            {
                return LocalUpn.Fingerprint;
            }
        }

        public const string EntityNameFilterIdentifier = "Vault.EntityName#4";
        [SpeckleFilter(EntityNameFilterIdentifier)]
        public string EntityName
        {
            get
            {
                // Read from the appendix, and the vault has no setter of its own, so renaming the
                // peer means changing Appendix.EntityName.
                return this.Appendix.EntityName;
            }
        }

        public override DateTime ExpirationTime
        {
            get
            {
                // Takes the earliest of three times; a base Appendix returns DateTime.MaxValue, so
                // the Sheaf and identity times decide.
                return KernelUtils.MinTime(base.ExpirationTime, ProcessingIdentity.ExpirationTime, Appendix.ExpirationTime);
            }
        }
        [Serialize]
        public byte[] RootSecret
        {
            get
            {
                return _RootSecret;
            }
            protected set
            {
                ValidationUtils.Array(value, 16, 128, nameof(RootSecret));
                _RootSecret = value;
            }
        }

        [Serialize]
        public PrivateIdentity ProcessingIdentity
        {
            get
            {
                return _ProcessingIdentity;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ProcessingIdentity));
                _ProcessingIdentity = value;
            }
        }

        [Serialize]
        public Appendix Appendix
        {
            get
            {
                return _Appendix;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Appendix));
                _Appendix = value;
            }
        }

        [Serialize(MustBeDeserialized = false)]
        public string PrivateNote
        {
            get
            {
                return _PrivateNote;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableParagraph, nameof(PrivateNote), throwOnEmpty: true);
                _PrivateNote = value;
            }
        }
        #endregion

        #region Public methods...
        public void CollectIdentities(Dictionary<Locator, IIdentityPublisher> identityPublishers, Dictionary<Locator, PublicIdentity> identities)
        {
            ValidationUtils.ObjectHasContent(identityPublishers, nameof(identityPublishers));
            ValidationUtils.ObjectHasContent(identities, nameof(identities));
            // Keyed by this vault's locator. A second call with the same dictionary throws
            // ArgumentException from Dictionary.Add, and identityPublishers receives nothing.
            identities.Add(this.InstanceLocator, ProcessingIdentity);
        }

        public void CollectPrivateIdentities(Dictionary<Locator, PrivateIdentity> identities)
        {
            ValidationUtils.ObjectHasContent(identities, nameof(identities));
            // Same registration as CollectIdentities, but into a dictionary typed for private
            // identities.
            identities.Add(this.InstanceLocator, ProcessingIdentity);
        }

        /// <summary>
        /// Overwrite <see cref="Appendix.GenerateAutomatedUpns(UpnAlg)"/> to export different automated UPNs.
        /// </summary>
        /// <returns></returns>
        public Upns GenerateAutomatedUpns()
        {
            // Passes the processing identity's UpnAlg; a base Appendix returns null here.
            return Appendix.GenerateAutomatedUpns(ProcessingIdentity.UpnAlg);
        }

        public Upns GenerateUpns()
        {
            // With a base Appendix this is null, so the result becomes a new set containing only
            // LocalUpn.
            Upns upns = GenerateAutomatedUpns();
            if (upns == null)
                upns = new Upns();
            upns.Add(LocalUpn);
            // GenerateAllLazyLoaded is called on every UPN in the set, the local one included,
            // before the set is returned.
            foreach (Upn u in upns)
            {
                u.GenerateAllLazyLoaded();
            }
            return upns;
        }

        public SolitaryIdentityPublisher GetSolitaryIdentity()
        {
            // Wraps only the result of GetPublicIdentity, not the private identity itself.
            return new SolitaryIdentityPublisher(ProcessingIdentity.GetPublicIdentity());
        }

        public virtual Presenter GetPresenter(Locator instanceLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, Photo photo, bool includeIntimateInfo, IHashSerializer hashSerializer)
        {
            ValidationUtils.ObjectHasContent(hashSerializer, nameof(hashSerializer));
            Appendix appendix;
            // Including intimate information publishes the vault's own Appendix instance;
            // otherwise a deep clone is altered, so the stored appendix keeps its identity and
            // address.
            if (includeIntimateInfo)
            {
                appendix = this.Appendix;
            }
            else
            {
                appendix = Cloner.Deep(this.Appendix);
                // Always a PersonVirtualIdentity, even when the original was an
                // OrganizationVirtualIdentity.
                appendix.VirtualIdentity = new PersonVirtualIdentity();
                appendix.PhysicalAddress = new PhysicalAddress();
            }
            // The presenter carries a solitary publisher derived from the private identity, while
            // the private identity itself is used only for signing below.
            var processingIdentity = CoreDocumentsUtils.GetSolitaryIdentity(this.ProcessingIdentity);
            Presenter presenter = new Presenter(instanceLocator, macAlg, asymmSigningPaddingAlg, hashSerializer,
                processingIdentity, appendix, photo);
            // Signed last, once the presenter holds all its parts; the caller receives it already
            // signed.
            presenter.Sign(this.ProcessingIdentity);
            return presenter;
        }
        #endregion
    }
}
