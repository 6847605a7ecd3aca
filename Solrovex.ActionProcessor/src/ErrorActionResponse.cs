/*
 * Turns an exception raised while processing a request into a response that can be sent back. It
 * records an exception type name and a message, and lets the receiver ask whether the error was
 * fatal or of a given type.
 */
using System;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class ErrorActionResponse : AnonymousActionResponse
{
    private string _ErrorTypeName;
    private string _Message;



    protected ErrorActionResponse() { }
    public ErrorActionResponse(Locator instanceLocator, ActionRequest actionRequest,
        SecondaryProcessingState secondaryProcessingState, IIdentityPublisher remoteProcessingIdentity,
        Exception exception, bool isTimeoutException) : base(instanceLocator, actionRequest, secondaryProcessingState,
        remoteProcessingIdentity)
    {
        RemoteProcessingIdentity = remoteProcessingIdentity;

        // Three cases are checked in order. A cross-service exception found in the chain keeps its
        // own type name and presenter message. Otherwise a fatal cross-service exception gives the
        // fatal type name and a generic message. Otherwise only a timeout gets a type name.
        if (ExceptionUtils.FindException<CrossServiceException>(exception) is CrossServiceException crossServiceException)
        {
            ErrorTypeName = crossServiceException.GetType().FullName;
            Message = ExceptionUtils.GetPresenterMessage(null, crossServiceException);
        }
        else if (ExceptionUtils.FindFatalCrossServiceException(exception) is not null)
        {
            ErrorTypeName = typeof(FatalCrossServiceException).FullName;
            Message = "A fatal error has occurred. Details can be found in the log of the recipient peer's application.";
        }
        else
        {
            // Example: a plain exception with isTimeoutException false gives a null ErrorTypeName
            // and the generic error message, and HasFatalCrossServiceException and HasException
            // then work from that null name.
            ErrorTypeName = isTimeoutException ? typeof(Solrovex.Kernel.TimeoutException).FullName : null;
            Message = isTimeoutException ? "A timeout has occurred. Details can be found in the log of the recipient peer's application." :
                "An error has occurred. Details can be found in the log of the recipient peer's application.";
        }
    }



    [Serialize(MustBeDeserialized = false)]
    public string ErrorTypeName
    {
        get => _ErrorTypeName;
        protected set => _ErrorTypeName = value;
    }
    [Serialize(MustBeDeserialized = false)]
    public string Message
    {
        get => _Message;
        protected set => _Message = value;
    }
    [Obsolete]
    [Serialize(MustBeDeserialized = false)]
    public bool ShouldAvoidRetryActionRequest
    {
        // The value is always derived from ErrorTypeName and the setter discards its input, so a
        // stored value is ignored on load.
        get => HasFatalCrossServiceException();
        protected set { }
    }



    public bool HasFatalCrossServiceException() => ExceptionUtils.IsFatalCrossServiceException(ErrorTypeName);
    public bool HasException(Type exception)
    {
        ValidationUtils.ObjectHasContent(exception, nameof(exception));
        return ExceptionUtils.IsDerivedFromException(ErrorTypeName, exception);
    }
}
