/*
 * Concrete InvalidStampException subclass that carries a message and an optional inner exception.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class UnfulfilledStampCostException: InvalidStampException
	{
		protected UnfulfilledStampCostException()
		{
		}

		public UnfulfilledStampCostException(string message, Exception exception = null): base(message, exception)
		{
		}
	}
}
