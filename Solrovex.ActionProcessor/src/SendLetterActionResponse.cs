/*
 * Response to a send-letter request. The second constructor also stores secondary processing
 * output in the inherited SecondaryProcessingOutput property, while the first leaves it unset.
 */
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class SendLetterActionResponse : ActionResponseWithInitiator
{
    protected SendLetterActionResponse() { }
    public SendLetterActionResponse(Locator instanceLocator, ActionRequestWithInitiator actionRequest,
        SecondaryProcessingState secondaryProcessingState) : base(instanceLocator, actionRequest, secondaryProcessingState)
    { }
    public SendLetterActionResponse(Locator instanceLocator, ActionRequestWithInitiator actionRequest,
        SecondaryProcessingState secondaryProcessingState, string secondaryProcessingOutput) :
        base(instanceLocator, actionRequest, secondaryProcessingState)
    {
        SecondaryProcessingOutput = secondaryProcessingOutput;
    }
}
