/*
 * Exception type that carries a message and an optional inner exception, derived from the kernel's
 * BaseException.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class ClosedStorehouseException: BaseException
	{
		protected ClosedStorehouseException()
		{
		}

		public ClosedStorehouseException(string message, Exception exception = null): base(message, exception)
		{
		}
	}
}
