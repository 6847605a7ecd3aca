using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an action request that involves the knowledge of information about the account requesting the action.
    /// </summary>
    public abstract class ActionRequestWithInitiator : ActionRequest
    {
        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ActionRequestWithInitiator()
        {
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionRequest(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        public ActionRequestWithInitiator(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize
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
        }

        /// <summary>
        /// Gets a value indicating whether the client progress on the action request is permanent.
        /// </summary>
        public virtual bool ClientProgressIsPermanent => false;

        /// <summary>
        /// Gets a value indicating whether the service will save the initiator's tally.
        /// </summary>
        public virtual bool ServiceSavesInitiatorTally => false;

        /// <summary>
        /// Gets a value indicating whether the service will save the initiator's account.
        /// </summary>
        public virtual bool ServiceSavesInitiatorAccount => false;
    }
}
