/*
 * A view of application-wide commands, registered through FunctionViewRegistration. Each click
 * handler hands its work to a helper: closing the application, showing the quick help or about
 * dialogs, editing configuration, setting up the firewall, opening the configuration or temporary
 * folder or the error log, showing command-line output, or verifying an attesting document. Both
 * constructors run InitializeComponent before LoadUi. The public constructor passes the
 * ApplicationModel to the base, and handlers that need it read it back through
 * this.ApplicationModel.
 */
using System;
using System.Windows;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.ImBackend;
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.Im
{
    [FunctionViewRegistration("100")]
    public partial class ApplicationUserControl : AppViewUserControl
    {
        /// <summary>
        /// Parameterless constructor that builds the same UI as the public one but gives the base
        /// no ApplicationModel.
        /// </summary>
        protected ApplicationUserControl()
            : base()
        {
            this.InitializeComponent();
            LoadUi();
        }

        public ApplicationUserControl(ApplicationModel applicationModel)
            : base(applicationModel)
        {
            this.InitializeComponent();
            LoadUi();
        }

        /// <summary>
        /// Static, so the title can be read without creating an instance of the view.
        /// </summary>
        public static String Title
        {
            get
            {
                return "Application";
            }
        }

        public static String Tooltip
        {
            get
            {
                return "Application functions";
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close mode is set to Manual before the close is requested, so it is already in
            // place while the close runs.
            App.CloseMode = ApplicationCloseModes.Manual;
            ControlsUtils.CloseApplication();
        }

        private void QuickHelpButton_Click(object sender, RoutedEventArgs e)
        {
            QuickHelpWindow.ShowDialogInstance();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // The about window is built with a null root presenter name.
            String rootPresenterName = null;

            AboutWindow aboutWindow = new AboutWindow(rootPresenterName);
            ControlsUtils.ShowDialog(aboutWindow);
        }

        private void EditConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            ImUtils.EditApplicationConfiguration(this.ApplicationModel);
        }

        private void ConfigureFirewallButton_Click(object sender, RoutedEventArgs e)
        {
            ImUtils.ConfigureFirewall();
        }

        private void ViewPnrpStateButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs netsh to show PNRP cloud statistics for the Global_ cloud.
            FileUtils.RunCommandLine("netsh p2p pnrp cloud show statistics Global_", true);
        }

        private void ExploreConfigurationFolderButton_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.ExploreFile(AssemblyUtils.GetApplicationDataFolderName());
        }

        private void ExploreTemporaryFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes null to GetApplicationTempFolderName and opens whatever folder it returns.
            FileUtils.ExploreFile(AssemblyUtils.GetApplicationTempFolderName(null));
        }

        private void OpenErrorLogButton_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.RunFile(LogManager.CurrentLogFileName);
        }

        private void ViewCommandLinesOutputButton_Click(object sender, RoutedEventArgs e)
        {
            this.ApplicationModel.AppViewWindowsManager.ShowCommandLinesOutput();
        }

        private void VerifyAttestingDocumentButton_Click(object sender, RoutedEventArgs e)
        {
            // The only non-null text argument is the resource-name prefix
            // Solrovex.Im.Resources.RootPresenters.; the other arguments are nulls or fixed flags.
            ImBackendStorehouse.VerifyAttestingDocument(null, true, null, "Solrovex.Im.Resources.RootPresenters.", false, null);
        }
    }
}
