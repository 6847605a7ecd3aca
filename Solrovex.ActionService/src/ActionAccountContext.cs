/*
 * Pairs a tally with an account and exposes their locators, UPN fingerprints and combined
 * expiration time. Both are stored through setters that first pass the value to
 * ValidationUtils.ObjectHasContent. The public constructor then requires the tally and account to
 * share the same remote UPN fingerprint.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;

namespace Solrovex.ActionService
{
    public class ActionAccountContext : IExpirableAlgorithm, IDocument, IPortableType
    {
        /// <summary>
        /// Skips ValidateLocators and leaves Tally and Account unassigned, so the delegating
        /// properties below depend on the fields being filled in some other way.
        /// </summary>
        protected ActionAccountContext()
        {
        }

        public ActionAccountContext(Tally tally, Account account)
        {
            Tally = tally;
            Account = account;

            // Must run after both assignments because it reads Tally and Account; a mismatch
            // throws from the constructor.
            ValidateLocators();
        }

        #region Properties
        /// <summary>
        /// Both fingerprint properties read from Account; only the remote one is checked against
        /// the tally.
        /// </summary>
        public Locator LocalUpnFingerprint => Account.LocalUpnFingerprint;
        public Locator RemoteUpnFingerprint => Account.RemoteUpnFingerprint;

        public Tally Tally
        {
            get => _Tally;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Tally));
                _Tally = value;
            }
        }
        private Tally _Tally;

        public Locator TallyLocator => Tally.InstanceLocator;

        public Account Account
        {
            get => _Account;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Account));
                _Account = value;
            }
        }
        private Account _Account;

        public Locator AccountLocator => Account.InstanceLocator;

        /// <summary>
        /// Takes KernelUtils.MinTime of the two, e.g. tally expiring 10:00 and account 09:00 yields
        /// 09:00; virtual so subclasses can override.
        /// </summary>
        public virtual DateTime ExpirationTime =>
            KernelUtils.MinTime(Tally.ExpirationTime, Account.ExpirationTime);
        #endregion Properties

        #region Validation management

        private void ValidateLocators()
        {
            // Compares with Locator.Equals, so only the remote fingerprints must agree and local
            // fingerprints are never compared.
            if (!Tally.RemoteUpnFingerprint.Equals(Account.RemoteUpnFingerprint))
            {
                throw new ValidationException("Different tally-account UPN fingerprints.", null,
                    "Tally.RemoteUpnFingerprint != Account.RemoteUpnFingerprint");
            }
        }
        #endregion Validation management
    }
}
