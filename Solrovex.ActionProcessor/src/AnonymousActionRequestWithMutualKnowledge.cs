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
    /// Represents an anonymous action request whose initiator supplies its identity, so that the response can be made for the initiator.
    /// </summary>
    public abstract class AnonymousActionRequestWithMutualKnowledge : AnonymousActionRequest
    {
        /// <summary>
        /// ExpirationTime reads the expiration of this identity, so it must be set before that
        /// property is queried.
        /// </summary>
        private IIdentityPublisher _InitiatorIdentity;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected AnonymousActionRequestWithMutualKnowledge()
        {
        }

        /// <summary>
        /// <see cref="AnonymousActionRequest.AnonymousActionRequest(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        /// <param name="initiatorIdentity">Identity of the request initiator. Must have content.</param>
        public AnonymousActionRequestWithMutualKnowledge(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            IIdentityPublisher initiatorIdentity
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
            // A missing identity throws here, after the base has already generated the response
            // key.
            InitiatorIdentity = initiatorIdentity;
        }

        /// <summary>
        /// <see cref="ActionRequest.ExpirationTime"/> is the minimum between its expiration time and the one of <see cref="InitiatorIdentity"/>.
        /// </summary>
        public override DateTime ExpirationTime
        {
            // The request cannot outlive the identity it carries. This adds a fourth bound to the
            // three applied by the base class.
            get => KernelUtils.MinTime(base.ExpirationTime, InitiatorIdentity.ExpirationTime);
        }

        /// <summary>
        /// Gets the identity of the request initiator.
        /// </summary>
        [Serialize]
        public IIdentityPublisher InitiatorIdentity { get => _InitiatorIdentity; protected set { ValidationUtils.ObjectHasContent(value); _InitiatorIdentity = value; } }
    }
}
