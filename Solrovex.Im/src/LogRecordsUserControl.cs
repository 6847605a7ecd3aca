/*
 * Connects the log view's list double-click and context menu to LogRecordsModel, which is reached
 * directly on ApplicationModel rather than through the storehouse model. The control has no
 * EnteringUi override, so it is not disabled when no storehouse exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solrovex.Controls;
using Solrovex.ImBackend;

namespace Solrovex.Im
{
	/// <summary>
	/// Interaction logic for LogRecordsUserControl.xaml
	/// </summary>
	[FunctionViewRegistration("600")]
	public partial class LogRecordsUserControl : AppViewUserControl
	{
		protected LogRecordsUserControl()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public LogRecordsUserControl(ApplicationModel applicationModel) : base(applicationModel)
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public static string Title => "Log";

		public static string Tooltip => "Shows messages about the flow of the application";

		private void TraceMessagesListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicking a record does the same as the view menu item: it calls
			// ViewLogRecordInWindow.
			this.ApplicationModel.LogRecordsModel.ViewLogRecordInWindow();
		}

		private void ViewLogRecordInWindowMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.LogRecordsModel.ViewLogRecordInWindow();
		}

		private void ClearLogRecordsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.LogRecordsModel.ClearLogRecords();
		}
	}
}
