using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.ImBackend;
using Solrovex.Kernel;

namespace Solrovex.Im
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : AppViewWindow, IFloatingWindow
	{
		/// <summary>
		/// Timer intervals in seconds: 2 s for notifications, 50 ms for the one-time storehouse
		/// open, and 100 ms for notification removal.
		/// </summary>
		public const int MainTimerTimespan = 2;
		public const double StorehouseTimerTimespan = 0.05;
		public const double RemoveNotificationTimerTimespan = 0.1;
		private DispatcherTimer MainTimer;
		private DispatcherTimer StorehouseTimer;
		private DispatcherTimer RemoveNotificationTimer;

		protected MainWindow()
		{
			this.LoadUi();
		}

		public MainWindow(ApplicationModel applicationModel) : base(applicationModel)
		{
			// Note that here we are not catching exceptions from InitializeComponent().
			// If one occurs, the application should fail.

			this.InitializeComponent();
			this.LoadUi();

			// Note that here we are not catching exceptions from LoadUi().
			// If one occurs, the application should fail.

			this.ApplicationModel.Configuration.MainWindowLayoutConfiguration = WindowLayoutConfiguration.LoadUi(this, this.ApplicationModel.Configuration.MainWindowLayoutConfiguration);
		}

		public Visibility DebugModeVisibility
		{
			get
			{
				return Visibility.Collapsed;
			}
		}

		public Visibility SerializeExposedAttributeVisibility
		{
			get
			{
				return Visibility.Collapsed;
			}
		}

		/// <summary>
		/// MainPanel starts disabled in XAML and is enabled only after the timers exist, so the
		/// handlers below never see them unset while the window is in use.
		/// </summary>
		private void AppViewWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.ApplicationModel.NotifyOnStart();

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.MainTimer = new DispatcherTimer();
			this.MainTimer.Interval = TimeSpan.FromSeconds(MainTimerTimespan);

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.MainTimer.Tick += this.MainTimer_Tick;
			this.MainTimer.IsEnabled = true;

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.StorehouseTimer = new DispatcherTimer();
			// The storehouse timer fires once, 50 ms after load, so the window can render before
			// the store is opened.
			this.StorehouseTimer.Interval = TimeSpan.FromSeconds(StorehouseTimerTimespan);

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.StorehouseTimer.Tick += this.StorehouseTimer_Tick;
			this.StorehouseTimer.IsEnabled = true;

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.RemoveNotificationTimer = new DispatcherTimer();
			// The removal timer stays off until the window is activated or becomes visible.
			this.RemoveNotificationTimer.IsEnabled = false;
			this.RemoveNotificationTimer.Interval = TimeSpan.FromSeconds(RemoveNotificationTimerTimespan);

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.RemoveNotificationTimer.Tick += this.RemoveNotificationTimer_Tick;

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.MainPanel.IsEnabled = true;

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			ControlsUtils.FocusListBoxItem(this.FunctionViewsListBox, null);
		}

		private void AppViewWindow_Closing(object sender, CancelEventArgs e)
		{
			if (this.ApplicationModel == null)
			{
				return;
			}

			try
			{
				// CloseOrMinimize decides between closing and hiding; a result of None cancels the
				// close and keeps the window alive.
				App.CloseMode = this.ApplicationModel.CloseOrMinimize(App.CloseMode, 2);

				if (App.CloseMode == ApplicationCloseModes.None)
				{
					e.Cancel = true;
				}
			}
			catch (Exception exception)
			{
				// If a CloseApplication attempt fails, the mode drops to Close before rethrowing,
				// so the next Closing does not repeat the same failing call.
				if (App.CloseMode == ApplicationCloseModes.CloseApplication)
				{
					// A failure will cause CloseOrMinimize() to be called again, an
					// effective infinite loop. Do the next-best thing, and close the
					// window.

					App.CloseMode = ApplicationCloseModes.Close;
				}

				throw exception.PreserveStackTrace();
			}
		}

		private void AppViewWindow_Activated(object sender, EventArgs e)
		{
			if (this.RemoveNotificationTimer != null)
			{
				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				this.RemoveNotificationTimer.IsEnabled = true;
			}
		}

		private void AppViewWindow_Deactivated(object sender, EventArgs e)
		{
			if (this.RemoveNotificationTimer != null)
			{
				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				this.RemoveNotificationTimer.IsEnabled = false;
			}
		}

		private void AppViewWindow_StateChanged(object sender, EventArgs e)
		{
			// Removal runs only while the application is visible; tooltips are closed once it is
			// hidden or in the tray.
			ApplicationVisibilities applicationVisibility = ControlsUtils.GetApplicationVisibility();

			if (this.RemoveNotificationTimer != null)
			{
				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				this.RemoveNotificationTimer.IsEnabled = (applicationVisibility == ApplicationVisibilities.Visible);
			}

			if (applicationVisibility != ApplicationVisibilities.Visible)
			{
				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				TooltipWindow.CloseTooltip();
			}
		}

		/// <summary>
		/// Mouse movement feeds entropy and stops audio notifications with false, while clicks and
		/// keys pass true.
		/// </summary>
		private void AppViewWindow_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			ControlsUtils.AddMouseEntropy(e);

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			AudioNotificationManager.Stop(false);
		}

		private void AppViewWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			ControlsUtils.AddMouseEntropy(e);

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			AudioNotificationManager.Stop(true);
		}

		private void AppViewWindow_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Escape with no modifiers clears the new-letter marker, sends the app to the tray and
			// consumes the key, so audio is not stopped for this key.
			if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Escape)
			{
				if ((this.ApplicationModel.StorehouseModel != null) &&
					(this.ApplicationModel.StorehouseModel.LettersModel != null))
				{
					// Note that here we are not catching exceptions.
					// If one occurs, the application should fail.

					this.ApplicationModel.StorehouseModel.LettersModel.ClearLastReceivedLetterTime(2);
				}

				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.InTray);
				e.Handled = true;
				return;
			}

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			AudioNotificationManager.Stop(true);
		}

		private void MainTimer_Tick(object sender, EventArgs e)
		{
			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.ApplicationModel.SetNotification();

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.ApplicationModel.EnsureNewLetterNotificationInTaskbar();
		}

		/// <summary>
		/// The timer disables itself before opening, so a slow or modal open cannot be re-entered
		/// by later ticks.
		/// </summary>
		private void StorehouseTimer_Tick(object sender, EventArgs e)
		{
			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			this.StorehouseTimer.IsEnabled = false;

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			ImUtils.OpenOrCreateStorehouse(this.ApplicationModel);
		}

		private void RemoveNotificationTimer_Tick(object sender, EventArgs e)
		{
			// When the window is inactive, hidden, or has no letters model, the timer turns off;
			// Activated or StateChanged turn it on again.
			if ((this.IsActive == false) ||
				(ControlsUtils.GetApplicationVisibility() != ApplicationVisibilities.Visible) ||
				(this.ApplicationModel.StorehouseModel == null) ||
				(this.ApplicationModel.StorehouseModel.LettersModel == null))
			{
				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				this.RemoveNotificationTimer.IsEnabled = false;
				return;
			}

			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			bool change = this.ApplicationModel.StorehouseModel.LettersModel.ClearLastReceivedLetterTime(2);

			// The timer keeps polling every 100 ms until the clear reports a change, then stops.
			if (change)
			{
				// Note that here we are not catching exceptions.
				// If one occurs, the application should fail.

				this.RemoveNotificationTimer.IsEnabled = false;
			}
		}

		private void FunctionViewsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Note that here we are not catching exceptions.
			// If one occurs, the application should fail.

			ControlsUtils.FocusListBoxItem(this.FunctionViewsListBox, null);
		}
	}
}
