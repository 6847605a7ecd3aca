/*
 * Base class for responses that carry the identity of the processing side; such a response expires
 * no later than that identity does.
 */
using System;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public abstract class AnonymousActionResponse : ActionResponse
{
    private IIdentityPublisher _RemoteProcessingIdentity;



    protected AnonymousActionResponse() { }
    protected AnonymousActionResponse(Locator instanceLocator, ActionRequest actionRequest,
        SecondaryProcessingState secondaryProcessingState, IIdentityPublisher remoteProcessingIdentity) :
        base(instanceLocator, actionRequest, secondaryProcessingState)
    {
        RemoteProcessingIdentity = remoteProcessingIdentity;
    }



    /// <summary>
    /// Takes the earlier of the two times. If the base would expire in ten days and the identity in
    /// three, the response expires in three.
    /// </summary>
    public override DateTime ExpirationTime => KernelUtils.MinTime(base.ExpirationTime, RemoteProcessingIdentity.ExpirationTime);



    [Serialize]
    public IIdentityPublisher RemoteProcessingIdentity
    {
        get => _RemoteProcessingIdentity;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(RemoteProcessingIdentity));
            _RemoteProcessingIdentity = value;
        }
    }
}
