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
    /// Represents an action request to a peer to transport a letter to the recipient defined by its UPN.
    /// </summary>
    public class SendLetterActionRequest : ActionRequestWithInitiator
    {
        /// <summary>
        /// Returned as TransportedSheaf, which Validate requires to be non-null because
        /// ServiceSavesProgress is true for this type.
        /// </summary>
        private Letter _Letter;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected SendLetterActionRequest()
        {
        }

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ActionRequestWithInitiator(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// <para><see cref="ActionRequestWithInitiator.ClientProgressIsPermanent"/> is true.</para>
        /// </summary>
        /// <param name="letter">The letter to send to the recipient of the request.</param>
        public SendLetterActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            Letter letter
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
            // A null letter throws here. If it did not, Validate would later fail, since the
            // locator of the transported sheaf would be missing.
            Letter = letter;
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="SendLetterActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(SendLetterActionResponse);

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ClientProgressIsPermanent"/> always returns true.
        /// </summary>
        public override bool ClientProgressIsPermanent => true;

        /// <summary>
        /// <see cref="ActionRequest.ServiceSavesProgress"/> always returns true to save the letter.
        /// </summary>
        public override bool ServiceSavesProgress => true;

        /// <summary>
        /// <see cref="ActionRequest.ServiceResponseIsConsistentWithStandardConstructor"/> always returns true.
        /// </summary>
        public override bool ServiceResponseIsConsistentWithStandardConstructor => true;

        /// <summary>
        /// Gets <see cref="Letter"/>.
        /// </summary>
        public override ISheaf TransportedSheaf => Letter;

        /// <summary>
        /// Gets the letter to send to the recipient of the request.
        /// </summary>
        [Serialize]
        public Letter Letter { get => _Letter; protected set { ValidationUtils.ObjectHasContent(value); _Letter = value; } }
    }
}
