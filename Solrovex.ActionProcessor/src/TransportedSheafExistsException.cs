/*
 * Fatal cross-service exception type that also accepts any number of exception details and passes
 * them to the base class.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class TransportedSheafExistsException : FatalCrossServiceException
{
    protected TransportedSheafExistsException() { }
    public TransportedSheafExistsException(string message, Exception exception = null,
        params ExceptionDetail[] details) : base(message, exception, details)
    { }
}
