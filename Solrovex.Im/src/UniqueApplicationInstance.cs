/*
 * Single-instance entry point. Main runs a Visual Basic WindowsFormsApplicationBase with
 * IsSingleInstance set. Its OnStartup creates and runs the WPF App, and a second launch only
 * triggers OnStartupNextInstance in the running process, which makes the application visible
 * again. Exceptions are logged, critical ones are rethrown, and non-critical ones are shown or
 * dropped.
 */
using Microsoft.VisualBasic.ApplicationServices;
using System;
using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.Im
{
    public class UniqueApplicationInstance : WindowsFormsApplicationBase
    {
        /// <summary>
        /// Kept so a failed start can shut down the App that was created.
        /// </summary>
        private App ApplicationInstance;

        public UniqueApplicationInstance()
            : base()
        {
            this.IsSingleInstance = true;
        }

        /// <summary>
        /// Blocks inside App.Run for the whole life of the application.
        /// </summary>
        protected override bool OnStartup(StartupEventArgs e)
        {
            try
            {
                this.ApplicationInstance = new App();
                this.ApplicationInstance.Run();
            }
            catch (Exception exception)
            {
                LogManager.Add(exception);
                if (ExceptionUtils.IsCritical(exception))
                {
                    throw ExceptionUtils.PreserveStackTrace(exception);
                }
                else
                {
                    // A non-critical failure is shown to the user, and an App that was constructed
                    // is shut down with exit code -1.
                    MessageWindow.ShowDialog(exception.Message, MessageWindowModes.Default);
                    if (this.ApplicationInstance != null)
                    {
                        this.ApplicationInstance.Shutdown(-1);
                    }
                }
            }
            // Returning false tells the base class not to start its own Windows Forms run loop,
            // because the WPF App has already run to completion.
            return false;
        }

        /// <summary>
        /// Reached in the first process when the application is launched again, so a hidden
        /// instance becomes visible.
        /// </summary>
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e)
        {
            ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.Normal);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                UniqueApplicationInstance instance = new UniqueApplicationInstance();
                instance.Run(args);
            }
            catch (Exception exception)
            {
                // Non-critical exceptions are logged and then dropped, so Main returns normally.
                LogManager.Add(exception);
                if (ExceptionUtils.IsCritical(exception))
                {
                    throw ExceptionUtils.PreserveStackTrace(exception);
                }
            }
        }
    }
}
