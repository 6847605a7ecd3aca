namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Type of <see cref="BaseException"/> that occurs every time there is validation failure.
	/// </summary>
	public class ValidationException : BaseException {
		private string _ErrorContext;

		/// <summary>
		/// Initializes a new instance of the <see cref="ValidationException"/> class.
		/// </summary>
		protected ValidationException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ValidationException"/> class.
		/// </summary>
		public ValidationException(string message, Exception exception = null, string errorContext = null, params ExceptionDetail[] logFields) : base(message, exception, logFields) {
			// Optional; null means no context decorates the message.
			ErrorContext = errorContext;
		}

		/// <summary>
		/// Adds a detail and returns this exception, so it can be thrown in the same expression.
		/// </summary>
		public ValidationException SetDetail(string name, Locator locator) {
			Details.Add(new ExceptionDetail(name, locator));
			return this;
		}
		/// <summary>
		/// Gets the text description of the context to be used to decorate the <see cref="BaseException.PublicMessage"/> shown to the user.  e.g.: Validating XYZ (a file size, a date, etc.)
		/// </summary>
		public string ErrorContext {
			get { return _ErrorContext; }
			protected set { _ErrorContext = value; }
		}
	}

	/// <summary>
	/// Type of <see cref="ValidationException"/> that occurs when an object is used before it was initialized.
	/// </summary>
	public class ObjectNotInitializedException : ValidationException {
		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNotInitializedException"/> class.
		/// </summary>
		protected ObjectNotInitializedException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNotInitializedException"/> class.
		/// </summary>
		public ObjectNotInitializedException(string message, Exception exception, string errorContext = null, params ExceptionDetail[] details) : base (message, exception, errorContext, details) {
		}
	}
}
