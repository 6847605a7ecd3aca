using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using System;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// An anonymous action request that retrieves a file from the recipient.
    /// </summary>
    public class GetFileAnonymousActionRequest : AnonymousActionRequest
    {
        /// <summary>
        /// Must be non-empty text; the check runs both in the constructor and when the value is
        /// deserialized.
        /// </summary>
        private string _FileName;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected GetFileAnonymousActionRequest()
        {
        }

        /// <summary>
        /// <see cref="AnonymousActionRequest.AnonymousActionRequest(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        /// <param name="fileName">Name of the file to retrieve. Must have content.</param>
        public GetFileAnonymousActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            string fileName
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
            // A null or empty file name throws here.
            FileName = fileName;
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="GetFileAnonymousActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(GetFileAnonymousActionResponse);

        /// <summary>
        /// Gets the name of the file to retrieve.
        /// </summary>
        [Serialize]
        public string FileName { get => _FileName; protected set { ValidationUtils.TextHasContent(value); _FileName = value; } }
    }
}
