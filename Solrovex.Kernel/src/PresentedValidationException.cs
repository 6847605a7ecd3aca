namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Type of <see cref="BaseException"/> to convey that a validation could not be performed without specifying the richer context that the user
	/// interface can highlight.
	/// </summary>
	public class PresentedValidationException : ValidationException {
		private object _ErrorControl;
		private object _ErrorPresenter;

		/// <summary>
		/// Initializes a new instance of the <see cref="PresentedValidationException"/> class.
		/// </summary>
		protected PresentedValidationException() {
			// Presented validation errors are shown to the user and not logged.
			DoLog = false;
			ShowToUser = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PresentedValidationException"/> class.
		/// </summary>
		public PresentedValidationException(string message, Exception exception, string errorContext, object errorControl, object errorPresenter, params ExceptionDetail[] details) : base(message, exception, errorContext, details) {
			DoLog = false;
			ShowToUser = true;
			// Both setters throw on null, so the public constructor requires a control and a
			// presenter.
			ErrorControl = errorControl;
			ErrorPresenter = errorPresenter;
		}
		/// <summary>
		/// Gets the user-interface element to which to tie context information context for the user to see (usually highlight after validation was done in that user-interface element).
		/// </summary>
		public object ErrorControl {
			get { return _ErrorControl; }
			protected set {
				if (value == null)
					throw new ValidationException("\"ErrorControl\" is null.");
				_ErrorControl = value;
			}
		}
		/// <summary>
		/// Gets the user-interface element to which to show error messages to the user (usually <see cref="IValidationPresenter"/>).
		/// </summary>
		public object ErrorPresenter {
			get { return _ErrorPresenter; }
			protected set {
				if (value == null)
					throw new ValidationException("\"ErrorPresenter\" is null.");
				_ErrorPresenter = value;
			}
		}
	}
}
