namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Type of <see cref="BaseException"/> that states that there was a user error.  These type of exceptions need to be caught by the user interface handlers 
	/// in order for the user to be informed of the problem, hence them not logging (hidden to the user) by default and be visible to the user.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2240:ImplementISerializableCorrectly")]
	public class UserInteractionException : BaseException {
		/// <summary>
		/// Initializes a new instance of the <see cref="UserInteractionException"/> class.
		/// </summary>
		protected UserInteractionException() {
			// User errors are shown to the user and not logged, as the type summary states.
			DoLog = false;
			ShowToUser = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UserInteractionException"/> class.
		/// </summary>
		public UserInteractionException(string message, Exception exception = null, params ExceptionDetail[] details) : base(message, exception, details) {
			// Set after the base constructor so these values override its defaults.
			DoLog = false;
			ShowToUser = true;
		}
	}
}
