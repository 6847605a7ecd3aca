/*
 * Response to an account-creation request. It carries a presenter and passes the presenter's
 * processing identity to the base class as the remote identity.
 */
using System;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class CreateAccountAnonymousActionResponse : AnonymousActionResponse
{
    private Presenter _Presenter;



    protected CreateAccountAnonymousActionResponse() { }
    public CreateAccountAnonymousActionResponse(Locator instanceLocator, AnonymousActionRequest actionRequest,
        SecondaryProcessingState secondaryProcessingState, Presenter presenter) :
        base(instanceLocator, actionRequest, secondaryProcessingState, presenter.ProcessingIdentity)
    {
        Presenter = presenter;
    }



    /// <summary>
    /// The result is the earliest of three times: the base response time and the presenter's
    /// processing identity time, both through the base class, and the presenter's own expiration
    /// time.
    /// </summary>
    public override DateTime ExpirationTime => KernelUtils.MinTime(base.ExpirationTime, Presenter.ExpirationTime);



    [Serialize]
    public Presenter Presenter
    {
        get => _Presenter;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(Presenter));
            _Presenter = value;
        }
    }
}
