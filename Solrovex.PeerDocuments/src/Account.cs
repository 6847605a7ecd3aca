/*
 * Records a pairing between a local UPN and a remote UPN as a Sheaf, with an alias and a flag for
 * whether the remote peer may run local command lines. The two UPNs and the alias are serialized.
 * The fingerprints of both UPNs, the alias text and the flag are exposed through
 * SpeckleFilter-tagged properties, and the fingerprints and alias text are computed from the
 * stored values on each read. AccountContext compares these fingerprints against a Vault and a
 * Presenter, so LocalUpn and RemoteUpn must be set before either fingerprint is read.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;

namespace Solrovex.PeerDocuments
{
    public class Account: Sheaf, ILocalUpnFingerprintContainer, IRemoteUpnFingerprintContainer
    {
        #region Private/protected fields...
        Upn _LocalUpn;
        Upn _RemoteUpn;

        /// <summary>
        /// Starts as a fresh AccountAlias, so an instance made through the protected constructor
        /// still has an alias; the public constructor replaces it with the caller's value.
        /// </summary>
        AccountAlias _Alias = new AccountAlias();
        bool _RemotePeerMayRunLocalCommandLines;

        #endregion

        #region Constructors and destructor...

        /// <summary>
        /// CTOR.
        /// </summary>
        protected Account() : base()
        {
          
        }

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="instanceLocator"></param>
        /// <param name="localUpn"></param>
        /// <param name="remoteUpn"></param>
        /// <param name="alias"></param>
        public Account(Locator instanceLocator, Upn localUpn, Upn remoteUpn, AccountAlias alias): base(instanceLocator)
        {
            // Each assignment goes through its property setter, so the content checks there also
            // run at construction time.
            this.LocalUpn = localUpn;
            this.RemoteUpn = remoteUpn;
            this.Alias = alias;
        }
        #endregion

        #region Public properties...

        public const string LocalUpnFingerprintFilterIdentifier = "Account.LocalUpnFingerprint#4";
        [SpeckleFilter(LocalUpnFingerprintFilterIdentifier)]
        public Locator LocalUpnFingerprint
        {
            get
            {
                // Derived on every read from the stored UPN and never cached, so replacing
                // LocalUpn changes this value too; the same holds for RemoteUpnFingerprint.
                return LocalUpn.Fingerprint;
            }
        }

        public const string RemoteUpnFingerprintFilterIdentifier = "Account.RemoteUpnFingerprint#5";
        [SpeckleFilter(RemoteUpnFingerprintFilterIdentifier)]
        public Locator RemoteUpnFingerprint
        {
            get
            {
                return RemoteUpn.Fingerprint;
            }
        }

        public const string AliasFilterIdentifier = "Account.AliasTextualForm#6";
        [SpeckleFilter(AliasFilterIdentifier)]
        public string AliasTextualForm
        {
            get
            {
                // Returns null for a missing alias instead of dereferencing it, even though the
                // Alias setter checks its value.
                if (Alias == null)
                    return null;
                return Alias.TextualForm;
            }
        }

        [Serialize]
        public Upn LocalUpn
        {
            get
            {
                return _LocalUpn;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(LocalUpn));
                _LocalUpn = value;
            }
        }

        [Serialize]
        public Upn RemoteUpn
        {
            get
            {
                return _RemoteUpn;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(RemoteUpn));
                _RemoteUpn = value;
            }
        }
        /// <summary>
        /// Unlike the two UPNs, this property is marked MustBeDeserialized = false, as is
        /// RemotePeerMayRunLocalCommandLines below.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public AccountAlias Alias
        {
            get
            {
                return _Alias;
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Alias));
                _Alias = value;
            }
        }
        /// <summary>
        /// The flag defaults to false and its setter stores either value without checks; it is both
        /// serialized and exposed as a filter.
        /// </summary>
        public const string RemotePeerMayRunLocalCommandLinesFilterIdentifier = "Account.RemotePeerMayRunLocalCommandLines#7";
        [Serialize(MustBeDeserialized = false)]
        [SpeckleFilter(RemotePeerMayRunLocalCommandLinesFilterIdentifier)]
        public bool RemotePeerMayRunLocalCommandLines
        {
            get
            {
                return _RemotePeerMayRunLocalCommandLines;
            }
            set
            {
                _RemotePeerMayRunLocalCommandLines = value;
            }
        }
        #endregion
    }
}
