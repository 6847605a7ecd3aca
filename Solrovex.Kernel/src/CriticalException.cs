namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Type of <see cref="BaseException"/> that means that the integrity of the system is compromised, so no extra operations should take place.
	/// </summary>
	public class CriticalException : BaseException {

		/// <summary>
		/// Initializes a new instance of the <see cref="CriticalException"/> class.
		/// </summary>
		protected CriticalException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CriticalException"/> class.
		/// </summary>
		public CriticalException(string message, Exception exception = null, params ExceptionDetail[] details) : base(message, exception, details) {
		}
	}
}
