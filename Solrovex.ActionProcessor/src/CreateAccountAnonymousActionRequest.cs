using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Serialization;
using System;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an action request to a peer's service to create an account for the initiator, whose identity is supplied.
    /// </summary>
    public class CreateAccountAnonymousActionRequest : AnonymousActionRequestWithMutualKnowledge
    {
        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected CreateAccountAnonymousActionRequest()
        {
        }

        /// <summary>
        /// <see cref="AnonymousActionRequestWithMutualKnowledge.AnonymousActionRequestWithMutualKnowledge(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int, IIdentityPublisher)"/>.
        /// <para>The initiator UPN fingerprint is the fingerprint of the <see cref="IIdentityPublisher.Upn"/> of the <paramref name="initiatorIdentity"/>.</para>
        /// </summary>
        public CreateAccountAnonymousActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            IIdentityPublisher initiatorIdentity
            ) : base(
                instanceLocator,
                macAlg,
                asymmSigningPaddingAlg,
                signatureHashSerializer,
                initiatorIdentity.Upn.Fingerprint,
                recipientUpn,
                actionRequestValidity,
                responseEncryptionKeySize,
                initiatorIdentity
            )
        {
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="CreateAccountAnonymousActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(CreateAccountAnonymousActionResponse);
    }
}
