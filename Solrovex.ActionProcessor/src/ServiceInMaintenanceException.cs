/*
 * Cross-service exception derived from the retry variant, taking an optional inner exception.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class ServiceInMaintenanceException : RetryCrossServiceException
{
    protected ServiceInMaintenanceException() { }
    public ServiceInMaintenanceException(string message, Exception exception = null) : base(message, exception)
    { }
}
