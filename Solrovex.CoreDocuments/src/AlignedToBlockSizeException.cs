/*
 * Exception type that carries a message and an optional inner exception, built on the kernel's
 * BaseException.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class AlignedToBlockSizeException: BaseException
	{
		protected AlignedToBlockSizeException()
		{
		}

		public AlignedToBlockSizeException(string message, Exception exception = null): base(message, exception)
		{
		}
	}
}
