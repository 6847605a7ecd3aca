/*
 * Fatal cross-service exception type, taking a message and an optional inner exception.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class MissingInteractionSessionException: FatalCrossServiceException
{
    protected MissingInteractionSessionException() { }
    public MissingInteractionSessionException(string message, Exception exception = null) :
        base(message, exception)
    { }
}
