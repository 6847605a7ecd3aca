using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an action response to an <see cref="ActionRequestWithInitiator"/> if no error has occurred on the service.
    /// </summary>
    public abstract class ActionResponseWithInitiator : ActionResponse
	{
        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ActionResponseWithInitiator()
        {
        }

        /// <summary>
        /// <see cref="ActionResponse.ActionResponse(Locator, ActionRequest, SecondaryProcessingState)"/>.
        /// </summary>
        /// <param name="actionRequest"><see cref="ActionResponse.ActionResponse(Locator, ActionRequest, SecondaryProcessingState)"/>. Must have content.</param>
        public ActionResponseWithInitiator(Locator instanceLocator, ActionRequestWithInitiator actionRequest, SecondaryProcessingState secondaryProcessingState) : base(
            instanceLocator,
            actionRequest,
            secondaryProcessingState
            )
        {
        }
	}
}
