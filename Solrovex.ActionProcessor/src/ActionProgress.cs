using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;

namespace Solrovex.ActionProcessor {
    /// <summary>
    /// Represents a progress of the sending or receiving of an action request between two peers.
    /// </summary>
    public abstract class ActionProgress :
        Sheaf,
        IInitiatorUpnFingerprintContainer,
        IRecipientUpnFingerprintContainer {

        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="InitiatorUpnFingerprint"/> property.
        /// </summary>
        public const string InitiatorUpnFingerprintFilterIdentifier =
            "ActionProgress.InitiatorUpnFingerprint#4";

        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="RecipientUpnFingerprint"/> property.
        /// </summary>
        public const string RecipientUpnFingerprintFilterIdentifier =
            "ActionProgress.RecipientUpnFingerprint#5";

        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="ReferredSheafLocator"/> property.
        /// </summary>
        public const string ReferredSheafLocatorFilterIdentifier =
            "ActionProgress.ReferredSheafLocator#6";

        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="ReferredActionRequestTypeName"/> property.
        /// </summary>
        public const string ReferredActionRequestTypeNameFilterIdentifier =
            "ActionProgress.ReferredActionRequestTypeName#7";

        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="ProcessingState"/> property.
        /// </summary>
        public const string ProcessingStateFilterIdentifier =
            "ActionProgress.ProcessingState#8";

        /// <summary>
        /// The backing field for the <see cref="InitiatorUpnFingerprint"/> property.
        /// </summary>
        Kernel.Locator _InitiatorUpnFingerprint;

        /// <summary>
        /// The backing field for the <see cref="RecipientUpnFingerprint"/> property.
        /// </summary>
        Locator _RecipientUpnFingerprint;

        /// <summary>
        /// The backing field for the <see cref="ReferredSheafLocator"/> property.
        /// </summary>
        Locator _ReferredSheafLocator;

        /// <summary>
        /// The backing field for the <see cref="ReferredActionRequestTypeName"/> property.
        /// </summary>
        string _ReferredActionRequestTypeName;

        /// <summary>
        /// The backing field for the <see cref="LastProcessingAttempt"/> property.
        /// </summary>
        ActionLastProcessingAttempt _LastProcessingAttempt;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected ActionProgress() { /* Left empty. */ }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="instanceLocator">
        /// An instance of <see cref="Locator"/> used as a value for the 
        /// <see cref="CoreDocuments.Sheaf.InstanceLocator"/> property.
        /// </param>
        ///
        /// <param name="initiatorUpnFingerprint">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="InitiatorUpnFingerprint"/> property.
        /// </param>
        ///
        /// <param name="recipientUpnFingerprint">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="RecipientUpnFingerprint"/> property.
        /// </param>
        ///
        /// <param name="referredSheafLocator">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="ReferredSheafLocator"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestTypeName">
        /// An instance of <see cref="string"/> used as a value for the
        /// <see cref="ReferredActionRequestTypeName"/> property.
        /// </param>
        public ActionProgress(
            Locator instanceLocator,
            Locator initiatorUpnFingerprint,
            Locator recipientUpnFingerprint,
            Locator referredSheafLocator,
            string referredActionRequestTypeName) :
            base(instanceLocator)
        {
            // All four values are validated by their setters, so a null locator or type name fails
            // construction.
            InitiatorUpnFingerprint = initiatorUpnFingerprint;
            RecipientUpnFingerprint = recipientUpnFingerprint;
            ReferredSheafLocator = referredSheafLocator;
            ReferredActionRequestTypeName = referredActionRequestTypeName;
        }

        /// <summary>
        /// An <see cref="ActionProcessingStates"/> that represents the processing state of an action request.
        /// </summary>
        [SpeckleFilter (ProcessingStateFilterIdentifier)]
        public ActionProcessingStates ProcessingState {
            // Reads through LastProcessingAttempt without a null check; it is null on a
            // deserialization-created instance until that member is loaded.
            get => LastProcessingAttempt.ProcessingState;
        }

        /// <summary>
        /// An instance of <see cref="Locator"/> that represents the remote party that initiated the action request,
        /// used as a value for the <see cref="InitiatorUpnFingerprint"/> property.
        /// </summary>
        [Serialize]
        [SpeckleFilter(InitiatorUpnFingerprintFilterIdentifier)]
        public Kernel.Locator InitiatorUpnFingerprint {
            get => _InitiatorUpnFingerprint;
            protected set {
                ValidationUtils.ObjectHasContent(value, nameof(InitiatorUpnFingerprint));
                _InitiatorUpnFingerprint = value;
            }
        }

        /// <summary>
        /// An instance of <see cref="Locator"/> that represents the remote party that will receive the action request,
        /// used as a value for the <see cref="RecipientUpnFingerprint"/> property.
        /// </summary>
        [Serialize]
        [SpeckleFilter(RecipientUpnFingerprintFilterIdentifier)]
        public Locator RecipientUpnFingerprint {
            get => _RecipientUpnFingerprint;
            protected set {
                ValidationUtils.ObjectHasContent(value, nameof(RecipientUpnFingerprint));
                _RecipientUpnFingerprint = value;
            }
        }

        /// <summary>
        /// An instance of <see cref="Locator"/> that refers to the referred
        /// <see cref="Solrovex.CoreDocuments.Sheaf"/>, used as a value for the
        /// <see cref="ReferredSheafLocator"/> property.
        /// </summary>
        [Serialize]
        [SpeckleFilter(ReferredSheafLocatorFilterIdentifier)]
        public Locator ReferredSheafLocator {
            get => _ReferredSheafLocator;
            protected set {
                ValidationUtils.ObjectHasContent(value, nameof(ReferredSheafLocator));
                _ReferredSheafLocator = value;
            }
        }

        /// <summary>
        /// A string that represents the type name of the referred action request, used as a value for the
        /// <see cref="ReferredActionRequestTypeName"/> property.
        /// </summary>
        [Serialize]
        [SpeckleFilter(ReferredActionRequestTypeNameFilterIdentifier)]
        public string ReferredActionRequestTypeName {
            get => _ReferredActionRequestTypeName;
            protected set {
                ValidationUtils.ObjectHasContent(value, nameof(ReferredActionRequestTypeName));
                _ReferredActionRequestTypeName = value;
            }
        }

        /// <summary>
        /// An instance of <see cref="ActionLastProcessingAttempt"/> that represents the last processing attempt of 
        /// an action request, used as a value for the <see cref="LastProcessingAttempt"/> property.
        /// </summary>
        [Serialize]
        public ActionLastProcessingAttempt LastProcessingAttempt {
            get => _LastProcessingAttempt;
            protected set {
                // Null is rejected, so ProcessingState can always be read after construction.
                ValidationUtils.ObjectHasContent(value, nameof(LastProcessingAttempt));
                _LastProcessingAttempt = value;
            }
        }

        /// <summary>
        /// Called to set a new processing attempt for this progress.
        /// </summary>
        public void UpdateLastProcessingAttempt(ActionLastProcessingAttempt lastProcessingAttempt) => 
            LastProcessingAttempt = lastProcessingAttempt;
    }
}
