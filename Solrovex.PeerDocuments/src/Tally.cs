/*
 * Records a peer as seen from this side: the remote party's processing identity publisher, its
 * entity name and note, an approval state, an action request validity, an alternative address and
 * a transient-interaction flag. The remote UPN and its fingerprint are read from
 * ProcessingIdentity on every access. Expiry is the earlier of the Sheaf's own time and the
 * identity's. Approval drives IsKnownPeer, and CollectIdentities registers the identity publisher
 * under this tally's locator. Both public constructors set ProcessingIdentity, EntityName and a
 * new AlternativePeerAddress.
 */
using System;
using System.Collections.Generic;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Message sent from an unknown peer to a known one, through firewall and such network address transformation agents,
    /// in order to be identified back as known, via the use of the sent Upn.
    /// </summary>
    public class Tally: Sheaf, IRemoteUpnFingerprintContainer, ILocallyNamedPublicProcessingIdentitySheaf, IAlternativePeerAddressContainer, INamedEntity
    {
        #region Private/protected fields...

        IIdentityPublisher _ProcessingIdentity;

        string _EntityName;
        string _Note;
        /// <summary>
        /// Same default as Appendix.ActionRequestValidity; it bypasses the setter but lies within
        /// the setter's range of 1 to int.MaxValue.
        /// </summary>
        int _ActionRequestValidity = 23040;
        /// <summary>
        /// Kept when the four-argument constructor is used; the five-argument one overwrites it
        /// afterwards.
        /// </summary>
        TallyApprovals _Approval = TallyApprovals.Blue;


        AlternativePeerAddress _AlternativePeerAddress;

        bool _UseTransientInteraction;
        #endregion

        #region Constructors and destructor

        /// <summary>
        /// CTOR.
        /// </summary>
        protected Tally()
        {
        }

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="instanceLocator"></param>
        /// <param name="processingIdentity"></param>
        /// <param name="actionRequestValidity"></param>
        /// <param name="entityName"></param>
        public Tally(Locator instanceLocator, IIdentityPublisher processingIdentity, int actionRequestValidity, string entityName)
            : base(instanceLocator)
        {
            // Each value goes through its setter, so an invalid argument throws from the
            // constructor and no tally is produced.
            ProcessingIdentity = processingIdentity;
            ActionRequestValidity = actionRequestValidity;
            EntityName = entityName;
            // Peer makes up at least one alternative peer address as it itself (and not firewall or network address translation agent) sends message.
            this.AlternativePeerAddress = new AlternativePeerAddress();
        }

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="instanceLocator"></param>
        /// <param name="processingIdentity"></param>
        /// <param name="actionRequestValidity"></param>
        /// <param name="entityName"></param>
        /// <param name="approval"></param>
        public Tally(Locator instanceLocator, IIdentityPublisher processingIdentity, int actionRequestValidity, string entityName, TallyApprovals approval)
            : this(instanceLocator, processingIdentity, actionRequestValidity, entityName)
        {
            // Runs after the chained constructor has finished, replacing the default Blue
            // approval.
            Approval = approval;
        }
        #endregion

        #region Public properties...

        public Upn RemoteUpn
        {
            get
            {
                // Not stored: every read goes through ProcessingIdentity, so that property must be
                // set.
                return ProcessingIdentity.Upn;
            }
        }

        /// <summary>
        /// This is the same identifier string Vault uses for its LocalUpnFingerprint filter, while
        /// Tally's other filter identifiers carry a Tally prefix.
        /// </summary>
        public const string RemoteUpnFingerprintFilterIdentifier = "Sheaf.ProcessingIdentityUpnFingerprint#3";
        [SpeckleFilter(RemoteUpnFingerprintFilterIdentifier)]
        public Locator RemoteUpnFingerprint
        {
            get
            {
                return RemoteUpn.Fingerprint;
            }
        }

        public override DateTime ExpirationTime
        {
            get
            {
                // The cast throws InvalidCastException if the publisher does not implement
                // IExpirableAlgorithm. If the Sheaf time is later than the identity's, the
                // identity's time is returned.
                return KernelUtils.MinTime(base.ExpirationTime, ((IExpirableAlgorithm)ProcessingIdentity).ExpirationTime);
            }
        }
        [Serialize]
        public IIdentityPublisher ProcessingIdentity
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
        public int ActionRequestValidity
        {
            get
            {
                return _ActionRequestValidity;
            }
            set
            {
                ValidationUtils.Integer(value, 1, int.MaxValue, nameof(ActionRequestValidity));
                _ActionRequestValidity = value;
            }
        }
        public const string EntityNameFilterIdentifier = "Tally.EntityName#4";
        [Serialize]
        [SpeckleFilter(EntityNameFilterIdentifier)]
        public string EntityName
        {
            get
            {
                return _EntityName;
            }
            set
            {
                // Same validation as Appendix.EntityName, but the name is stored on the tally
                // itself, whereas Vault.EntityName is read from its appendix.
                ValidationUtils.Text(value, -1, -1, KernelTextValidations.PrintableRow, nameof(EntityName), throwOnEmpty: true);
                _EntityName = value;
            }
        }
        public const string ApprovalFilterIdentifier = "Tally.Approval#5";
        [Serialize]
        [SpeckleFilter(ApprovalFilterIdentifier)]
        public TallyApprovals Approval
        {
            get
            {
                return _Approval;
            }
            set
            {
                _Approval = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public string Note
        {
            get
            {
                return _Note;
            }
            set
            {
                // Optional; validated as a printable paragraph only when assigned.
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableParagraph, nameof(Note), throwOnEmpty: true);
                _Note = value;
            }
        }
        [Serialize]
        public AlternativePeerAddress AlternativePeerAddress
        {
            get
            {
                return _AlternativePeerAddress;
            }
            set
            {
                // The public constructors always assign a fresh instance, so this setter only
                // replaces an existing value.
                ValidationUtils.ObjectHasContent(value, nameof(AlternativePeerAddress));
                _AlternativePeerAddress = value;
            }
        }
        [Serialize]
        public bool UseTransientInteraction
        {
            get
            {
                return _UseTransientInteraction;
            }
            set
            {
                _UseTransientInteraction = value;
            }
        }

        #endregion

        #region Public methods...
        public void CollectIdentities(Dictionary<Locator, IIdentityPublisher> identityPublishers, Dictionary<Locator, PublicIdentity> identities)
        {
            ValidationUtils.ObjectHasContent(identityPublishers, nameof(identityPublishers));
            ValidationUtils.ObjectHasContent(identities, nameof(identities));
            // Only identityPublishers receives an entry. Dictionary.Add throws ArgumentException
            // if this InstanceLocator is already a key, so the same tally cannot be collected
            // twice into one dictionary.
            identityPublishers.Add(this.InstanceLocator, ProcessingIdentity);
        }

        /// <summary>
        /// Returns a value indicating if the sending Peer is a known one.
        /// </summary>
        /// <returns></returns>
        public bool IsKnownPeer()
        {
            // The decision is delegated to PeerDocumentsUtils and depends only on Approval.
            return PeerDocumentsUtils.IsKnownPeer(this.Approval);
        }
        #endregion
    }
}
