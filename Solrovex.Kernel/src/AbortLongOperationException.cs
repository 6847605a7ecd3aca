namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Type of <see cref="BaseException"/> to state that a long operation was aborted.
	/// </summary>
	public class AbortLongOperationException : BaseException {
		private object _Context;
		/// <summary>
		/// Initializes a new instance of the <see cref="AbortLongOperationException"/> class.
		/// </summary>
		public AbortLongOperationException() {
			// Aborting is expected, so it is neither logged nor shown.
			DoLog = false;
			ShowToUser = false;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AbortLongOperationException"/> class.
		/// </summary>
		public AbortLongOperationException(string message, Exception exception = null, object context = null, params ExceptionDetail[] details) : base(message, exception, details) {
			DoLog = false;
			ShowToUser = false;
			// Context is optional and may stay null.
			Context = context;
		}
		/// <summary>
		/// Gets the value of the optional context of the operation that was aborted.
		/// </summary>
		public object Context {
			get { return _Context; }
			protected set { _Context = value; }
		}

	}
}
