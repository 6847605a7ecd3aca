/*
 * Fatal cross-service exception type, constructed with a message and optionally an inner
 * exception.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class RevokedVaultException : FatalCrossServiceException
{
    protected RevokedVaultException() { }
    public RevokedVaultException(string message) : base(message)
    { }
    public RevokedVaultException(string message, Exception exception) : base(message, exception)
    { }
}
