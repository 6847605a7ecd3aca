/*
 * Response to a push-update-presenter request that carries nothing beyond the base response.
 */
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class PushUpdatePresenterActionResponse : ActionResponseWithInitiator
{
    protected PushUpdatePresenterActionResponse() { }
    public PushUpdatePresenterActionResponse(Locator instanceLocator, ActionRequestWithInitiator actionRequest,
        SecondaryProcessingState secondaryProcessingState) : base(instanceLocator, actionRequest, secondaryProcessingState)
    { }
}
