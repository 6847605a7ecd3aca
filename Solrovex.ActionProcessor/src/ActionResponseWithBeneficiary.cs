using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an action response to an action request with beneficiary if no error has occurred on the service.
    /// </summary>
    public abstract class ActionResponseWithBeneficiary : ActionResponseWithInitiator
    {
        /// <summary>
        /// Document filter identifier for <see cref="BeneficiaryUpnFingerprint"/>.
        /// </summary>
        public const string BeneficiaryUpnFingerprintFilterIdentifier = "ActionResponseWithBeneficiary.BeneficiaryUpnFingerprint#8";

        /// <summary>
        /// Copied from the request at construction so that responses can be filtered by beneficiary
        /// without the request.
        /// </summary>
        private Locator _BeneficiaryUpnFingerprint;

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ActionResponseWithBeneficiary()
        {
        }

        /// <summary>
        /// <see cref="ActionResponseWithInitiator.ActionResponseWithInitiator(Locator, ActionRequestWithInitiator, SecondaryProcessingState)"/>.
        /// </summary>
        /// <param name="actionRequest"><see cref="ActionResponse.ActionResponse(Locator, ActionRequest, SecondaryProcessingState)"/>. Must have content.</param>
        public ActionResponseWithBeneficiary(
            Locator instanceLocator,
            ActionRequestWithBeneficiary actionRequest,
            SecondaryProcessingState secondaryProcessingState
            ) : base(
                instanceLocator,
                actionRequest,
                secondaryProcessingState
            )
        {
            // Runs after the base constructor has copied the initiator, recipient and expiry
            // values. Passing a null request fails in the base before this line is reached.
            BeneficiaryUpnFingerprint = actionRequest.BeneficiaryUpnFingerprint;
        }

        /// <summary>
        /// Gets the fingerprint of the UPN of the beneficiary account.
        /// <para>Document filter identifier is <see cref="BeneficiaryUpnFingerprintFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(BeneficiaryUpnFingerprintFilterIdentifier)]
        public Locator BeneficiaryUpnFingerprint
        {
            get => _BeneficiaryUpnFingerprint;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _BeneficiaryUpnFingerprint = value;
            }
        }
    }
}
