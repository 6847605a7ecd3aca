/*
 * Keeps the application model given at construction and opens the command-line output window with
 * it, either without a selected entry or for one command line, its output and the time it was
 * created.
 */
using System;
using System.Windows;
using Solrovex.Kernel;
using Solrovex.Controls;

namespace Solrovex.ImBackend
{
    public class AppViewWindowsManager : IAppViewWindowsManager, ICommandLinesOutputManager
    {
        #region Instance Fields

        /// <summary>
        /// Set once by the constructor after validation; every window opened here receives it.
        /// </summary>
        private ApplicationModel ApplicationModel;

        #endregion

        #region Constructors

        public AppViewWindowsManager(ApplicationModel applicationModel)
        {
            ValidationUtils.ObjectHasContent(applicationModel, "applicationModel");

            this.ApplicationModel = applicationModel;
        }

        #endregion

        #region ICommandLinesOutputManager Members

        public void ShowCommandLinesOutput()
        {
            CommandLinesOutputWindow.Show(this.ApplicationModel, null);
        }

        public void ShowCommandLinesOutput(DateTime creationTime, string commandLine, string commandLineOutput)
        {
            CommandLinesOutputWindow.Show(this.ApplicationModel, creationTime, commandLine, commandLineOutput);
        }

        #endregion
    }
}
