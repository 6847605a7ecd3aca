namespace Solrovex.Kernel {
	using System;

	/// <summary>
	/// Type of <see cref="BaseException"/> to state that an exception occurred in a background process, hence <see cref="DoLog"/> is initialized to <b>true</b>
	/// and <see cref="ShowToUser"/> to <b>false</b>.
	/// </summary>
	public class BackgroundOperationException : BaseException {

		/// <summary>
		/// Initializes a new instance of the <see cref="BackgroundOperationException"/> class.
		/// </summary>
		protected BackgroundOperationException() {
			// Background failures are logged but never shown to the user.
			DoLog = true;
			ShowToUser = false;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BackgroundOperationException"/> class.
		/// </summary>
		public BackgroundOperationException(Exception exception) : base(null, exception) {
			DoLog = true;
			ShowToUser = false;
		}
	}
}
