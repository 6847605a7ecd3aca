/*
 * Bundles the documents describing one account relationship: the Account, the local Vault, the
 * remote Presenter, a Tally, and optional local and remote Photos. The public constructor assigns
 * every part through its setter and then calls ValidateLocators. That method checks that the
 * Vault's local UPN fingerprint matches the Account's local one and that the Presenter's creator
 * fingerprint matches the Account's remote one. The setters are protected, so after construction
 * only derived types can replace parts, and the protected parameterless constructor performs no
 * cross-check.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    public class AccountContext: IDocument
    {
        #region Private/protected fields...
        Account _Account;
        Vault _Vault;
        Photo _LocalPhoto;
        Presenter _Presenter;
        Tally _Tally;
        Photo _RemotePhoto;
        #endregion

        #region Constructors and destructor..
        /// <summary>
        /// CTOR.
        /// </summary>
        protected AccountContext()
        {
        }

        public AccountContext(Account account, Vault vault, Photo localPhoto, Presenter presenter, Tally tally, Photo remotePhoto)
        {
            this.Account = account;
            this.Vault = vault;
            this.LocalPhoto = localPhoto;
            this.Presenter = presenter;
            this.Tally = tally;
            this.RemotePhoto = remotePhoto;
            // Runs last because it reads Account, Vault and Presenter; calling it before those
            // assignments would dereference null fields.
            ValidateLocators();
        }
        #endregion

        #region Public virtual methods...
        #region Public properties...
        public Locator AccountLocator
        {
            get
            {
                // Reads through Account, so it requires Account to be set.
                return Account.InstanceLocator;
            }
        }
        [Serialize]
        public Account Account
        {
            get
            {
                return _Account;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Account));
                _Account = value;
            }
        }
        [Serialize]
        public Vault Vault
        {
            get
            {
                return _Vault;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Vault));
                _Vault = value;
            }
        }
        [Serialize]
        public Photo LocalPhoto
        {
            get
            {
                return _LocalPhoto;
            }
            protected set
            {
                // LocalPhoto is checked neither here nor in ValidateLocators, so null is accepted;
                // the same holds for RemotePhoto.
                _LocalPhoto = value;
            }
        }
        [Serialize]
        public Presenter Presenter
        {
            get
            {
                return _Presenter;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Presenter));
                _Presenter = value;
            }
        }

        [Serialize]
        public Tally Tally
        {
            get
            {
                return _Tally;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Tally));
                _Tally = value;
            }
        }

        [Serialize]
        public Photo RemotePhoto
        {
            get
            {
                return _RemotePhoto;
            }
            protected set
            {
                _RemotePhoto = value;
            }
        }
        #endregion
        #endregion

        #region Public methods...
        protected void ValidateLocators()
        {
            // Equals is called on the Vault's fingerprint, so that fingerprint must be non-null; a
            // mismatch means the vault and the account name different local UPNs.
            if (!Vault.LocalUpnFingerprint.Equals(Account.LocalUpnFingerprint))
                throw new ValidationException("Different vault-account UPN fingerprints.", null, "Vault.LocalUpnFingerprint != Account.LocalUpnFingerprint");
            // The Presenter's creator fingerprint is compared with the Account's remote
            // fingerprint, which ties the presenter to the peer on the other side of the account.
            if (!Presenter.CreatorUpnFingerprint.Equals(Account.RemoteUpnFingerprint))
                throw new ValidationException("Different presenter-account UPN fingerprints.", null, 
                    "Presenter.RemoteUpnFingerprint != Account.RemoteUpnFingerprint");
        }
        #endregion
    }
}
