using System;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// An action request for a peer's service to return files that the account owns.
    /// </summary>
    public class DownloadFilesActionRequest : ActionRequestWithInitiator, IActionRequestWithMultiframeResponse, IAccessGranterLocatorContainer
    {
        /// <summary>
        /// Document filter identifier for <see cref="AccessGranterLocator"/>.
        /// </summary>
        public const string AccessGranterLocatorFilterIdentifier = "DownloadFilesActionRequest.AccessGranterLocator#9";

        /// <summary>
        /// These three fields are validated by their setters, and the constructor always fills all
        /// of them.
        /// </summary>
        private Locator _AccessGranterLocator;
        private DateTime _AccessGranterCreationTime;
        private AttachedFiles _AttachedFiles;
        /// <summary>
        /// Defaults to true. Because the property is not required on deserialization, a received
        /// request that lacks the value keeps encryption of the frame responses turned on.
        /// </summary>
        private bool _ServiceMustEncryptResponsesInFrames = true;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected DownloadFilesActionRequest()
        {
        }

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ActionRequestWithInitiator(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// <para><see cref="ActionRequest.ServiceSavesReceivedActionRequest"/> is false.</para>
        /// </summary>
        /// <param name="instanceLocator">Locator of the request.</param>
        /// <param name="macAlg"><see cref="Document.MacAlg"/>.</param>
        /// <param name="asymmSigningPaddingAlg"><see cref="SignedDocument.AsymmSigningPaddingAlg"/>.</param>
        /// <param name="signatureHashSerializer"><see cref="SignedDocument.SignatureHashSerializer"/>.</param>
        /// <param name="initiatorUpnFingerprint"><see cref="ActionRequest.InitiatorUpnFingerprint"/>.</param>
        /// <param name="recipientUpn"><see cref="ActionRequest.RecipientUpn"/>.</param>
        /// <param name="actionRequestValidity"><see cref="ActionRequest.DocumentExpirationTime"/>.</param>
        /// <param name="responseEncryptionKeySize"><see cref="ActionRequest.ResponseEncryptionKey"/>.</param>
        /// <param name="accessGranterLocator"><see cref="AccessGranterLocator"/>.</param>
        /// <param name="accessGranterCreationTime"><see cref="AccessGranterCreationTime"/>.</param>
        /// <param name="attachedFiles"><see cref="AttachedFiles"/>.</param>
        public DownloadFilesActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            Locator accessGranterLocator,
            DateTime accessGranterCreationTime,
            AttachedFiles attachedFiles
            ) : base(
                instanceLocator,
                macAlg,
                asymmSigningPaddingAlg,
                signatureHashSerializer, 
                initiatorUpnFingerprint,
                recipientUpn,
                actionRequestValidity,
                responseEncryptionKeySize
            )
        {
            // The order of these assignments only decides which invalid argument throws first. All
            // three must have content.
            AccessGranterLocator = accessGranterLocator;
            // The setter passes a DateTime value to the content check, so its rule for a default
            // DateTime decides whether an unset time is accepted.
            AccessGranterCreationTime = accessGranterCreationTime;
            // The files are kept as the caller passed them; whether they are copied depends on the
            // AttachedFiles type.
            AttachedFiles = attachedFiles;
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="DownloadFilesActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(DownloadFilesActionResponse);

        /// <summary>
        /// <see cref="ActionRequest.NeedsUpdateBeforeSending"/> always returns true.
        /// </summary>
        public sealed override bool NeedsUpdateBeforeSending => true;

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ClientProgressIsPermanent"/> always returns true.
        /// </summary>
        public override bool ClientProgressIsPermanent => true;

        /// <summary>
        /// <see cref="ActionRequest.ServiceShouldCompressResponse"/> always returns false.
        /// </summary>
        public override bool ServiceShouldCompressResponse => false;

        /// <summary>
        /// <see cref="ActionRequest.ServiceMayUpdateUiOnException"/> always returns true.
        /// </summary>
        public override bool ServiceMayUpdateUiOnException => true;

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseRequiresLargeCommunicationCacheSize"/> always returns true.
        /// </summary>
        public override bool ActionResponseRequiresLargeCommunicationCacheSize => true;

        /// <summary>
        /// Gets the locator of the access granter.
        /// </summary>
        [Serialize, SpeckleFilter(AccessGranterLocatorFilterIdentifier)]
        public Locator AccessGranterLocator { get => _AccessGranterLocator; protected set { ValidationUtils.ObjectHasContent(value); _AccessGranterLocator = value; } }

        /// <summary>
        /// Gets creation time of the access granter.
        /// </summary>
        [Serialize]
        public DateTime AccessGranterCreationTime { get => _AccessGranterCreationTime; protected set { ValidationUtils.ObjectHasContent(value); _AccessGranterCreationTime = value; } }

        /// <summary>
        /// Gets the files to download.
        /// </summary>
        [Serialize]
        public AttachedFiles AttachedFiles { get => _AttachedFiles; protected set { ValidationUtils.ObjectHasContent(value); _AttachedFiles = value; } }

        /// <summary>
        /// Gets a value indicating whether the service must encrypt the responses of each frame in the response set before sending them over the network.
        /// </summary>
        [Serialize(MustBeDeserialized = false, DontHashSerializeValue = true)]
        public bool ServiceMustEncryptResponsesInFrames { get => _ServiceMustEncryptResponsesInFrames; set => _ServiceMustEncryptResponsesInFrames = value; }
    }
}
