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
    /// Represents an action request with initiator that also designates a beneficiary account.
    /// </summary>
    public abstract class ActionRequestWithBeneficiary : ActionRequestWithInitiator
    {
        /// <summary>
        /// Document filter identifier for <see cref="BeneficiaryUpnFingerprint"/>.
        /// </summary>
        public const string BeneficiaryUpnFingerprintFilterIdentifier = "ActionRequestWithBeneficiary.BeneficiaryUpnFingerprint#9";

        /// <summary>
        /// Required whenever the public constructor is used; BeneficiaryUpnFingerprint reads from
        /// it, so that property fails if this is unset.
        /// </summary>
        private Upn _BeneficiaryUpn;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ActionRequestWithBeneficiary()
        {
        }

        /// <summary>
        /// <see cref="ActionRequestWithInitiator.ActionRequestWithInitiator(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer, Locator, Upn, int, int)"/>.
        /// </summary>
        /// <param name="beneficiaryUpn">UPN of the beneficiary account. Must have content.</param>
        public ActionRequestWithBeneficiary(
            Locator instanceLocator,
            MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            Upn recipientUpn,
            int actionRequestValidity,
            int responseEncryptionKeySize,
            Upn beneficiaryUpn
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
            // This is assigned after the base constructor has finished, so the base validation,
            // expiry and key generation have already run if this throws.
            BeneficiaryUpn = beneficiaryUpn;
        }
        /// <summary>
        /// Gets a value indicating whether the service will save the tally of the beneficiary.
        /// </summary>
        public virtual bool ServiceSavesBeneficiaryTally => false;

        /// <summary>
        /// Gets a value indicating whether the service will save the beneficiary's account.
        /// </summary>
        public virtual bool ServiceSavesBeneficiaryAccount => false;

        /// <summary>
        /// Gets the fingerprint of the UPN of the beneficiary account.
        /// <para>Document filter identifier is <see cref="BeneficiaryUpnFingerprintFilterIdentifier"/>.</para>
        /// </summary>
        [SpeckleFilter(BeneficiaryUpnFingerprintFilterIdentifier)]
        public Locator BeneficiaryUpnFingerprint => BeneficiaryUpn.Fingerprint;

        /// <summary>
        /// Gets the UPN of the beneficiary account.
        /// </summary>
        [Serialize]
        public Upn BeneficiaryUpn
        {
            get => _BeneficiaryUpn;
            protected set
            {
                // Rejects a beneficiary without content, in the same way as the initiator and
                // recipient checks in the base class.
                ValidationUtils.ObjectHasContent(value);
                _BeneficiaryUpn = value;
            }
        }
    }
}
