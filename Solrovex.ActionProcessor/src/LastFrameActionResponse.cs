using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents an anonymous action response to an action request allowing multi-frame answers, sent as the last frame.
    /// </summary>
    public class LastFrameActionResponse : AnonymousActionResponse
    {
        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected LastFrameActionResponse()
        {
        }

        /// <summary>
        /// <see cref="AnonymousActionResponse.AnonymousActionResponse(Locator, ActionRequest, SecondaryProcessingState, IIdentityPublisher)"/>.
        /// </summary>
        public LastFrameActionResponse(
            Locator instanceLocator,
            ActionRequest actionRequest,
            SecondaryProcessingState secondaryProcessingState,
            IIdentityPublisher remoteProcessingIdentity
            ) : base(
                instanceLocator,
                actionRequest,
                secondaryProcessingState,
                remoteProcessingIdentity
            )
        {
        }
    }
}
