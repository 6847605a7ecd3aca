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
    /// An action request whose service supplies the initiator with a presenter.
    /// </summary>
    public class PushUpdatePresenterActionRequest : ActionRequestWithInitiator
    {
        /// <summary>
        /// ExpirationTime depends on this presenter, so it must be set before expiry is queried.
        /// </summary>
        private Presenter _Presenter;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected PushUpdatePresenterActionRequest()
        {
        }

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ActionRequestWithInitiator(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// <para><see cref="ActionRequest.ServiceSavesProgress"/> is false.</para>
        /// </summary>
        /// <param name="presenter">Presenter to send. Must have content.</param>
        public PushUpdatePresenterActionRequest(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            Presenter presenter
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
            // The presenter setter rejects a null or empty presenter, so an instance built with
            // this constructor always carries a presenter.
            Presenter = presenter;
        }

        /// <summary>
        /// <see cref="ActionRequest.ActionResponseType"/> returns <see cref="PushUpdatePresenterActionResponse"/>.
        /// </summary>
        public override Type ActionResponseType => typeof(PushUpdatePresenterActionResponse);

        /// <summary>
        /// <see cref="ActionRequest.ExpirationTime"/> is the minimum between its expiration time and the one of <see cref="Presenter"/>.
        /// </summary>
        public override DateTime ExpirationTime
        {
            // A request is never valid longer than the presenter it pushes, even when its own
            // validity would allow a later time.
            get => KernelUtils.MinTime(base.ExpirationTime, Presenter.ExpirationTime);
        }

        /// <summary>
        /// Gets the presenter transported by the action request.
        /// </summary>
        [Serialize]
        public Presenter Presenter { get => _Presenter; protected set { ValidationUtils.ObjectHasContent(value); _Presenter = value; } }
    }
}
