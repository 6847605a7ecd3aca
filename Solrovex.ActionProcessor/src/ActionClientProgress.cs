using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;

namespace Solrovex.ActionProcessor {
    /// <summary>
    /// Represents the progress of an action request stored locally. It provides information as to whether an
    /// action request has been sent or received successfully or not.
    /// </summary>
    public class ActionClientProgress : ActionProgress, IExpirableDocument {
        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="ReferredActionRequestLocator"/> property.
        /// </summary>
        public const string ReferredActionRequestLocatorFilterIdentifier =
            "ActionClientProgress.ReferredActionRequestLocator#9";

        /// <summary>
        /// A string used to identify an expression filter on the
        /// <see cref="DocumentExpirationTime"/> property.
        /// </summary>
        public const string DocumentExpirationTimeFilterIdentifier =
            "ActionClientProgress.DocumentExpirationTime#10";

        /// <summary>
        /// The backing field for the <see cref="ReferredActionRequestLocator"/> property.
        /// </summary>
        Kernel.Locator _ReferredActionRequestLocator;

        /// <summary>
        /// The backing field for the <see cref="DocumentExpirationTime"/> property.
        /// </summary>
        DateTime _DocumentExpirationTime = DateTime.MaxValue;

        /// <summary>
        /// The backing field for the <see cref="ProgressIsPermanent"/> property.
        /// </summary>
        bool _ProgressIsPermanent;

        /// <summary>
        /// The time that a <see cref="ActionClientProgress"/> is considered expired.
        /// </summary>
        public override DateTime ExpirationTime => KernelUtils.MinTime(
            base.ExpirationTime, DocumentExpirationTime);

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected ActionClientProgress() { /* Left empty. */ }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="instanceLocator">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="Sheaf.InstanceLocator"/> property.
        /// </param>
        ///
        /// <param name="initiatorUpnFingerprint">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="ActionProgress.InitiatorUpnFingerprint"/> property.
        /// </param>
        ///
        /// <param name="recipientUpnFingerprint">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="ActionProgress.RecipientUpnFingerprint"/> property.
        /// </param>
        ///
        /// <param name="referredSheafLocator">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="ActionProgress.ReferredSheafLocator"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestTypeName">
        /// An instance of <see cref="string"/> used as a value for the
        /// <see cref="ActionProgress.ReferredActionRequestTypeName"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestLocator">
        /// An instance of <see cref="Locator"/> used as a value for the
        /// <see cref="ReferredActionRequestLocator"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestDocumentExpirationTime">
        /// A value used as a value for the <see cref="ReferredActionRequestDocumentExpirationTime"/>
        /// property.
        /// </param>
        ///
        /// <param name="progressIsPermanent">
        /// An instance of <see cref="bool"/> used as a value for the
        /// <see cref="ProgressIsPermanent"/> property.
        /// </param>
        public ActionClientProgress(
            Locator instanceLocator,
            Locator initiatorUpnFingerprint,
            Locator recipientUpnFingerprint,
            Locator referredSheafLocator,
            string referredActionRequestTypeName,
            Locator referredActionRequestLocator,
            DateTime referredActionRequestDocumentExpirationTime,
            bool progressIsPermanent) :
            base(
                instanceLocator,
                initiatorUpnFingerprint,
                recipientUpnFingerprint,
                referredSheafLocator,
                referredActionRequestTypeName)
            {
            // Validated in the setter, so a missing request locator fails construction.
            ReferredActionRequestLocator = referredActionRequestLocator;
            // Also sets ReferredActionRequestDocumentExpirationTime, since both properties share
            // one backing field.
            DocumentExpirationTime = referredActionRequestDocumentExpirationTime;
            // Stored only; the expiration logic shown here does not read this flag.
            ProgressIsPermanent = progressIsPermanent;
            // Every new progress starts in the pending state with no error and no secondary state;
            // the base class property refuses null.
            LastProcessingAttempt = new ActionLastProcessingAttempt(
                ActionProcessingStates.Pending, null, null);
        }

        /// <summary>
        /// Represents the <see cref="DateTime"/> at which the referred action request expires. Shares its value
        /// with the <see cref="DocumentExpirationTime"/> property.
        /// </summary>
        public DateTime ReferredActionRequestDocumentExpirationTime {
            // Not serialized itself; it reads and writes the same field as DocumentExpirationTime,
            // so a change to one shows in the other.
            get => _DocumentExpirationTime;
            protected set => _DocumentExpirationTime = value;
        }

        /// <summary>
        /// Represents an <see cref="Kernel.Locator"/> for the <see cref="ActionRequest"/> that refers to this instance.
        /// </summary>
        [Serialize]
        [SpeckleFilter(ReferredActionRequestLocatorFilterIdentifier)]
        public Kernel.Locator ReferredActionRequestLocator {
            get => _ReferredActionRequestLocator;
            protected set {
                ValidationUtils.ObjectHasContent(value, nameof(ReferredActionRequestLocator));
                _ReferredActionRequestLocator = value;
            }
        }

        /// <summary>
        /// Represents the <see cref="DateTime"/> at which the the <see cref="ReferredActionRequestLocator"/> must
        /// expire on the basis of the requested action's inherent document expiration time.
        /// </summary>
        [Serialize]
        [SpeckleFilter(DocumentExpirationTimeFilterIdentifier)]
        public DateTime DocumentExpirationTime {
            // Defaults to DateTime.MaxValue, so a progress built without a time never expires
            // through this value.
            get => _DocumentExpirationTime;
            protected set => _DocumentExpirationTime = value;
        }

        /// <summary>
        /// A boolean that is used to indicate whether this progress is to never expire.
        /// </summary>
        [Serialize]
        public bool ProgressIsPermanent {
            get => _ProgressIsPermanent;
            protected set => _ProgressIsPermanent = value;
        }
    }
}
