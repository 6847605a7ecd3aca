using System.Security.Cryptography;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.Crypto;
using Solrovex.ImBackend;
using Solrovex.Kernel;
using Solrovex.MsSqlCeDatabase;

namespace Solrovex.Im
{
	/// <summary>
	/// The WPF application that UniqueApplicationInstance creates and runs: it builds the application model
	/// and shows the main window.
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// The log needs the build information, and what the storehouse and the documents create needs the
		/// entropy pool, so both are set before anything else runs.
		/// </summary>
		static App()
		{
			AssemblyUtils.ApplicationBuildInfo = new ImBuildInfo();

			EntropyPool.SetInstance(AlgorithmPool.GetDefaultEntropyAlg());

			// The system's cryptographic random generator is the valid random source that makes the pool's
			// entropy real; the user's mouse and keys add to it later.
			byte[] seed = new byte[64];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
			{
				generator.GetBytes(seed);
			}
			EntropyPool.Add(seed);
			EntropyPool.SetContainsRealEntropy();
		}

		public App()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// What the next closing of the main window does (ApplicationModel.CloseOrMinimize): the first one asks
		/// whether to close the application or to keep it running in the tray.
		/// </summary>
		public static ApplicationCloseModes CloseMode { get; set; } = ApplicationCloseModes.CheckForQuestion;

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// The configuration names the storehouse provider, which is looked up among the portable types.
			PortableTypes.RegisterGlobal(typeof(MsSqlCeDatabaseProvider));

			// e.Args is the command line less the program's name, e.g. "-AutoStart" when Windows starts it.
			ApplicationNotificationManager notificationManager = new ApplicationNotificationManager(typeof(App).Assembly, ImConsts.AppNotificationResourcePrefix);
			ApplicationModel applicationModel = new ApplicationModel(this.Dispatcher, notificationManager, e.Args);
			applicationModel.AppViewWindowsManager = new AppViewWindowsManager(applicationModel);

			// The first window created is the application's main window.
			MainWindow mainWindow = new MainWindow(applicationModel);
			// The taskbar button shows a new letter through it.
			mainWindow.TaskbarItemInfo = new TaskbarItemInfo();
			RecentUserInputGlobalManager.Instance = new RecentUserInputGlobalManager(mainWindow);
			mainWindow.Show();

			// A failure of the start itself ends Run, and UniqueApplicationInstance shows it.
			this.DispatcherUnhandledException += this.App_DispatcherUnhandledException;
		}

		/// <summary>
		/// An error of what the user asked for is shown and the application goes on; an error of a background
		/// operation is only logged, and a critical one ends the application.
		/// </summary>
		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			if (e.Exception.IsCritical())
			{
				return;
			}

			ControlsUtils.ShowException(e.Exception);
			e.Handled = true;
		}
	}
}
