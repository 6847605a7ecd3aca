using System;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an action response to an <see cref="ActionRequest"/> if no error has occurred on the service.
    /// </summary>
    public abstract class ActionResponse : SignedDocument, IInitiatorUpnFingerprintContainer, IRecipientUpnFingerprintContainer
    {
        /// <summary>
        /// Document filter identifier for <see cref="InitiatorUpnFingerprint"/>.
        /// </summary>
        public const string InitiatorUpnFingerprintFilterIdentifier = "ActionResponse.InitiatorUpnFingerprint#4";

        /// <summary>
        /// Document filter identifier for <see cref="RecipientUpnFingerprint"/>.
        /// </summary>
        public const string RecipientUpnFingerprintFilterIdentifier = "ActionResponse.RecipientUpnFingerprint#5";

        /// <summary>
        /// Document filter identifier for <see cref="ActionRequestLocator"/>.
        /// </summary>
        public const string ActionRequestLocatorFilterIdentifier = "ActionResponse.ActionRequestLocator#6";

        /// <summary>
        /// Document filter identifier for <see cref="DocumentExpirationTime"/>.
        /// </summary>
        public const string DocumentExpirationTimeFilterIdentifier = "ActionResponse.DocumentExpirationTime#7";

        /// <summary>
        /// Every value here is copied from the request at construction, so the response can still
        /// be matched and filtered after the request is gone.
        /// </summary>
        private Locator _ActionRequestLocator;
        private Locator _InitiatorUpnFingerprint;
        private Locator _RecipientUpnFingerprint;
        /// <summary>
        /// The constructor overwrites this with the full expiration of the request; MaxValue
        /// remains only for instances built by the protected constructor and not yet deserialized.
        /// </summary>
        private DateTime _DocumentExpirationTime = DateTime.MaxValue;
        /// <summary>
        /// The secondary processing fields are optional when deserialized and are publicly
        /// settable, so they can be filled in after the response has been built.
        /// </summary>
        private SecondaryProcessingState _SecondaryProcessingState;
        private string _SecondaryProcessingOutput;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ActionResponse()
        {
        }

        /// <summary>
        /// <see cref="SignedDocument.SignedDocument(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer)"/>.
        /// </summary>
        /// <param name="actionRequest">The action request that this instance responds to. Must have content.</param>
        /// <param name="secondaryProcessingState">Value of <see cref="SecondaryProcessingState"/>.</param>
        public ActionResponse(Locator instanceLocator, ActionRequest actionRequest, SecondaryProcessingState secondaryProcessingState) : base(
            instanceLocator,
            actionRequest.MacAlg,
            actionRequest.AsymmSigningPaddingAlg,
            actionRequest.SignatureHashSerializer
            )
        {
            ActionRequestLocator = actionRequest.InstanceLocator;
            InitiatorUpnFingerprint = actionRequest.InitiatorUpnFingerprint;
            RecipientUpnFingerprint = actionRequest.RecipientUpnFingerprint;
            // This takes the combined expiration of the request, which includes any UPN, identity,
            // presenter or session limit, not only the request's own DocumentExpirationTime. A
            // response therefore never outlives its request.
            DocumentExpirationTime = actionRequest.ExpirationTime;
            SecondaryProcessingState = secondaryProcessingState;
        }

        /// <summary>
        /// <see cref="Solrovex.Kernel.Serialization.IDocument.ExpirationTime"/>.
        /// <para>An action response has an additional expiration date defined by <see cref="DocumentExpirationTime"/>.</para>
        /// </summary>
        public override DateTime ExpirationTime
        {
            // In practice this is bounded by the expiration of the request through
            // DocumentExpirationTime.
            get => KernelUtils.MinTime(base.ExpirationTime, DocumentExpirationTime);
        }

        /// <summary>
        /// Gets the locator of the action request that this response replies.
        /// <para>Document filter identifier is <see cref="ActionRequestLocatorFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(ActionRequestLocatorFilterIdentifier)]
        public Locator ActionRequestLocator
        {
            get => _ActionRequestLocator;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _ActionRequestLocator = value;
            }
        }

        /// <summary>
        /// Gets the fingerprint of the UPN that has requested to perform the action.
        /// <para>Document filter identifier is <see cref="InitiatorUpnFingerprintFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(InitiatorUpnFingerprintFilterIdentifier)]
        public Locator InitiatorUpnFingerprint
        {
            get => _InitiatorUpnFingerprint;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _InitiatorUpnFingerprint = value;
            }
        }

        /// <summary>
        /// Gets the fingerprint of the UPN that has performed or undertaken to perform the action.
        /// <para>Document filter identifier is <see cref="RecipientUpnFingerprintFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(RecipientUpnFingerprintFilterIdentifier)]
        public Locator RecipientUpnFingerprint
        {
            get => _RecipientUpnFingerprint;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _RecipientUpnFingerprint = value;
            }
        }

        /// <summary>
        /// Gets the expiration time specific to this document, and which is defined at its creation.
        /// <para>Document filter identifier is <see cref="DocumentExpirationTimeFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(DocumentExpirationTimeFilterIdentifier)]
        public DateTime DocumentExpirationTime { get => _DocumentExpirationTime; protected set => _DocumentExpirationTime = value; }

        /// <summary>
        /// Reports how the action described by the request has been completed. Whether the value is relevant depends on the request that generated this response.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public SecondaryProcessingState SecondaryProcessingState { get => _SecondaryProcessingState; set => _SecondaryProcessingState = value; }

        /// <summary>
        /// Gets or sets the output of the secondary processing, if any. Whether the value is relevant depends on the request that generated this response.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public string SecondaryProcessingOutput { get => _SecondaryProcessingOutput; set => _SecondaryProcessingOutput = value; }
    }
}
