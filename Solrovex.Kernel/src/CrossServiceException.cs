namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Base type of <see cref="BaseException"/> for exceptions that occurr in different instances of inter-process communication.
	/// </summary>
	public abstract class CrossServiceException : BaseException {

		/// <summary>
		/// Initializes a new instance of the <see cref="CrossServiceException"/> class.
		/// </summary>
		protected CrossServiceException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CrossServiceException"/> class.
		/// </summary>
		public CrossServiceException(string message, Exception exception, params ExceptionDetail[] details) : base(message, exception, details) {
		}
	}

	/// <summary>
	/// Type of <see cref="CrossServiceException"/> that occurs if the cross-communication between different instances of the product
	/// are not conclusive, hence a certain operation can only be retried after some changes are performed.
	/// </summary>
	public class FatalCrossServiceException : CrossServiceException {
		/// <summary>
		/// Initializes a new instance of the <see cref="FatalCrossServiceException"/> class.
		/// </summary>
		protected FatalCrossServiceException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FatalCrossServiceException"/> class.
		/// </summary>
		public FatalCrossServiceException(string message, Exception exception = null, params ExceptionDetail[] details) : base(message, exception, details) {
		}
	}
	/// <summary>
	/// Type of <see cref="CrossServiceException"/> that occurs if the cross-communication between different instances of the product
	/// fails, but is worth retrying later, meaning that the condition is temporary.
	/// </summary>
	public class RetryCrossServiceException : CrossServiceException {
		/// <summary>
		/// Initializes a new instance of the <see cref="RetryCrossServiceException"/> class.
		/// </summary>
		protected RetryCrossServiceException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RetryCrossServiceException"/> class.
		/// </summary>
		public RetryCrossServiceException(string message, Exception exception = null, params ExceptionDetail[] details) : base(message, exception, details) {
		}
	}
	/// <summary>
	/// Type of <see cref="RetryCrossServiceException"/> that occurs if the cross-communication between different instances of the product
	/// failed because we didn't receive a timely response.
	/// </summary>
	public class TimeoutException : RetryCrossServiceException {
		/// <summary>
		/// Initializes a new instance of the <see cref="TimeoutException"/> class.
		/// </summary>
		protected TimeoutException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeoutException"/> class.
		/// </summary>
		public TimeoutException(string message, Exception exception = null, params ExceptionDetail[] details) : base(message, exception, details) {
		}
	}
	/// <summary>
	/// Type of <see cref="FatalCrossServiceException"/> that occurs if the cross-communication between different instances of the product
	/// fails because the date and time of certain operation has expired.
	/// </summary>
	public class HasExpiredException : FatalCrossServiceException {
		/// <summary>
		/// Initializes a new instance of the <see cref="HasExpiredException"/> class.
		/// </summary>
		protected HasExpiredException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HasExpiredException"/> class.
		/// </summary>
		public HasExpiredException(string message, Exception exception = null, params ExceptionDetail[] details) : base(message, exception, details) {
		}
	}
}
