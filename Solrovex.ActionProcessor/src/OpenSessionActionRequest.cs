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
    /// An action request to a peer service that must create a session for the initiator.
    /// </summary>
    public class OpenSessionActionRequest : ActionRequestWithInitiator
    {
        private InteractionSession _Session;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected OpenSessionActionRequest()
        {
        }

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ActionRequestWithInitiator(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        /// <param name="session">The session whose public part is transported by the request. Must have content.</param>
        public OpenSessionActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            InteractionSession session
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
            // The check comes before GetPublicSession is called, so a null session fails with the
            // parameter name instead of a null dereference.
            ValidationUtils.ObjectHasContent(session, nameof(session));
            // Only the public part of the session is stored and serialized, never the full session
            // that was passed in.
            Session = session.GetPublicSession();
        }

        /// <summary>
        /// <see cref="ActionRequest.ExpirationTime"/> is the minimum between its expiration time and the one of <see cref="InteractionSession.DocumentExpirationTime"/>.
        /// </summary>
        public override DateTime ExpirationTime
        {
            // The request expires no later than the session it opens.
            get => KernelUtils.MinTime(base.ExpirationTime, Session.DocumentExpirationTime);
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="OpenSessionActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(OpenSessionActionResponse);

        /// <summary>
        /// Gets the public session transported by the request.
        /// </summary>
        [Serialize]
        public InteractionSession Session { get => _Session; protected set { ValidationUtils.ObjectHasContent(value); _Session = value; } }
    }
}
