using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;
using Solrovex.PeerDocuments;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents the progress of a <see cref="CreateAccountActionRequest"/>.
    /// </summary>
    public class CreateAccountClientProgress : ActionClientProgress, IAlternativePeerAddressContainer {
        /// <summary>
        /// A backing field for the <see cref="TallyEntityName"/> property.
        /// </summary>
        string _TallyEntityName;

        /// <summary>
        /// The backing field for the <see cref="Approval"/> property.
        /// </summary>
        TallyApprovals _Approval = TallyApprovals.Pending;

        /// <summary>
        /// The backing field for the <see cref="AlternativePeerAddress"/> property.
        /// </summary>
        AlternativePeerAddress _AlternativePeerAddress;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected CreateAccountClientProgress() {
            /* Left empty. */
        }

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
        /// <see cref="ActionClientProgress.ReferredActionRequestLocator"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestDocumentExpirationTime">
        /// A <see cref="DateTime"/> used as a value for the
        /// <see cref="ActionClientProgress.DocumentExpirationTime"/> property.
        /// </param>
        ///
        /// <param name="progressIsPermanent">
        /// A <see cref="Boolean"/> used as a value for the <see cref="ActionClientProgress.ProgressIsPermanent"/>
        /// property.
        /// </param>
        ///
        /// <param name="tallyEntityName">
        /// A string used as a value for the <see cref="TallyEntityName"/> property.
        /// </param>
        ///
        /// <param name="approval">
        /// An instance of <see cref="TallyApprovals"/> used as a value for the <see cref="Approval"/> property.
        /// </param>
        ///
        /// <param name="alternativePeerAddress">
        /// An instance of <see cref="AlternativePeerAddress"/> used as a value for the
        /// <see cref="AlternativePeerAddress"/> property.
        /// </param>
        public CreateAccountClientProgress(
            Locator instanceLocator,
            Locator initiatorUpnFingerprint,
            Locator recipientUpnFingerprint,
            Locator referredSheafLocator,
            string referredActionRequestTypeName,
            Locator referredActionRequestLocator,
            DateTime referredActionRequestDocumentExpirationTime,
            bool progressIsPermanent,
            string tallyEntityName,
            TallyApprovals approval,
            AlternativePeerAddress alternativePeerAddress) :
            base(
                instanceLocator,
                initiatorUpnFingerprint,
                recipientUpnFingerprint,
                referredSheafLocator,
                referredActionRequestTypeName,
                referredActionRequestLocator,
                referredActionRequestDocumentExpirationTime,
                progressIsPermanent) {
            // The setter validates text, so a multi-line name throws during construction.
            TallyEntityName = tallyEntityName;
            // The parameter replaces the Pending default of the field.
            Approval = approval;
            // Not validated and may be null.
            AlternativePeerAddress = alternativePeerAddress;
        }

        /// <summary>
        /// A string that represents the name of the <see cref="TallyDecreeSheaf.TallyEntity"/>, used as a value for the
        /// <see cref="TallyEntityName"/> property.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public string TallyEntityName {
            get => _TallyEntityName;
            protected set {
                // Single-line rule; the limit arguments match those used for State.
                ValidationUtils.Text(value, -2, -1, TextValidations.SingleLine, nameof(TallyEntityName));
                _TallyEntityName = value;
            }
        }

        /// <summary>
        /// An instance of <see cref="TallyApprovals"/> used as a value for the <see cref="Approval"/> property.
        /// </summary>
        [Serialize]
        public TallyApprovals Approval {
            get => _Approval;
            protected set => _Approval = value;
        }

        /// <summary>
        /// An instance of <see cref="AlternativePeerAddress"/> used as a value for the
        /// <see cref="AlternativePeerAddress"/> property.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public AlternativePeerAddress AlternativePeerAddress {
            get => _AlternativePeerAddress;
            // Public setter, so the address can be changed after construction, unlike the other
            // members.
            set => _AlternativePeerAddress = value;
        }
    }
}
