using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an anonymous action request.
    /// </summary>
    public abstract class AnonymousActionRequest : ActionRequest
    {
        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected AnonymousActionRequest()
        {
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionRequest(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        public AnonymousActionRequest(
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
    }
}
