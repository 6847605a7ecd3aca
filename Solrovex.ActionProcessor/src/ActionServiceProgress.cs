/*
 * Service-side progress record for an action. Each new instance starts in the Received state, with
 * the caller's secondary processing state and null passed as the attempt's second value.
 */
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class ActionServiceProgress : ActionProgress
{
    protected ActionServiceProgress() { }
    public ActionServiceProgress(Locator instanceLocator, Locator initiatorUpnFingerprint, Locator recipientUpnFingerprint,
        Locator referredSheafLocator, string referredActionRequestTypeName, SecondaryProcessingState secondaryProcessingState) :
        base(instanceLocator, initiatorUpnFingerprint, recipientUpnFingerprint, referredSheafLocator, referredActionRequestTypeName)
    {
        LastProcessingAttempt = new ActionLastProcessingAttempt(ActionProcessingStates.Received, null, secondaryProcessingState);
    }
}
