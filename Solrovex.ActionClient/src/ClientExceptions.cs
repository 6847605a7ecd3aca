/*
 * Exception types that mark an action request whose processing should be skipped. The abstract
 * base carries the shared constructors, and UpnResolutionInProgressException is the concrete case
 * of a UPN resolution still under way.
 */
using System;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;


namespace Solrovex.ActionClient
{
	public abstract class SkipProcessingActionRequestException : BaseException
	{
		public SkipProcessingActionRequestException ()
		{}

		public SkipProcessingActionRequestException (string message, Exception exception = null, params ExceptionDetail[] details)
			: base (message, exception, details)
		{}
	}





	public class UpnResolutionInProgressException : SkipProcessingActionRequestException
	{
		public UpnResolutionInProgressException ()
		{}

		public UpnResolutionInProgressException (string message, Exception exception = null, params ExceptionDetail[] details)
			: base (message, exception, details)
		{}
	}
}
