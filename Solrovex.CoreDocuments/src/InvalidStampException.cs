/*
 * Abstract base for stamp exceptions, deriving from FatalCrossServiceException. Subclasses such as
 * UnfulfilledStampCostException provide the concrete type.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public abstract class InvalidStampException: FatalCrossServiceException
	{
		protected InvalidStampException()
		{
		}

		public InvalidStampException(string message, Exception exception = null): base(message, exception)
		{
		}
	}
}
