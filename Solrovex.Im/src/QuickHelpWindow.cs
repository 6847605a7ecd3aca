using Solrovex.Controls;

namespace Solrovex.Im
{
	/// <summary>
	/// Tells a new user how to start: the storehouse, a vault, accounts and letters.
	/// </summary>
	public partial class QuickHelpWindow : ViewWindow
	{
		public QuickHelpWindow()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		/// <summary>
		/// Shows the help modally, over the main window.
		/// </summary>
		public static void ShowDialogInstance()
		{
			ControlsUtils.ShowDialog(new QuickHelpWindow());
		}
	}
}
