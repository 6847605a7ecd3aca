/*
 * Response to an anonymous UPN resolution request. It carries only the base data, including the
 * required remote processing identity.
 */
using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class ResolveUpnAnonymousActionResponse : AnonymousActionResponse
{
    protected ResolveUpnAnonymousActionResponse() { }
    public ResolveUpnAnonymousActionResponse(Locator instanceLocator, AnonymousActionRequest actionRequest,
        SecondaryProcessingState secondaryProcessingState, IIdentityPublisher remoteProcessingIdentity) :
        base(instanceLocator, actionRequest, secondaryProcessingState, remoteProcessingIdentity)
    { }
}
