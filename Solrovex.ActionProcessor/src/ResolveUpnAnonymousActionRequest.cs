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
    /// Represents an anonymous action request asking a peer to return the data of his account with the upn supplied.
    /// </summary>
    public class ResolveUpnAnonymousActionRequest : AnonymousActionRequest
    {
        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ResolveUpnAnonymousActionRequest()
        {
        }

        /// <summary>
        /// <see cref="AnonymousActionRequest.AnonymousActionRequest(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        public ResolveUpnAnonymousActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize
            ) : base(instanceLocator,
                macAlg,
                asymmSigningPaddingAlg,
                signatureHashSerializer,
                initiatorUpnFingerprint,
                recipientUpn,
                actionRequestValidity,
                responseEncryptionKeySize
            )
        {
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="ResolveUpnAnonymousActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(ResolveUpnAnonymousActionResponse);
    }
}
