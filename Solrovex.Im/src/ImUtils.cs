/*
 * Static helpers that drive the storehouse lifecycle and configuration editing from the UI.
 * Creating or opening a storehouse lets ApplicationModel do the work, then chooses the next view
 * and navigates to it. After a non-critical failure they still navigate to the view chosen so far,
 * which starts as StorehouseUserControl, and then rethrow. OpenOrCreateStorehouse is the start-up
 * path: it reopens the last recorded storehouse, or else runs firewall setup, quick help and a
 * create-or-open choice. The configuration editors deep-clone the settings before showing a
 * dialog, then use hash equality to decide whether to commit changes or restart the storehouse
 * model.
 */
using Microsoft.Win32;
using Solrovex.ApplicationBackend;
using Solrovex.ActionProcessor;
using Solrovex.Controls;
using Solrovex.CoreDocuments;
using Solrovex.Cloning;
using Solrovex.ImBackend;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.ImDocuments;
using Solrovex.Storehouse;
using System;

namespace Solrovex.Im
{
    public static class ImUtils
    {
        /// <summary>
        /// Returns the result of ApplicationModel.CreateStorehouse. It navigates to
        /// VaultsUserControl only when creation succeeded and the storehouse now exists, and to
        /// StorehouseUserControl in every other case.
        /// </summary>
        public static Boolean CreateStorehouse(ApplicationModel applicationModel)
        {
            ValidationUtils.ObjectHasContent(applicationModel, "applicationModel");

            Boolean isCreated = false;
            Type nextViewType = typeof(StorehouseUserControl);

            try
            {
                isCreated = applicationModel.CreateStorehouse();

                if (isCreated && applicationModel.StorehouseExists)
                {
                    nextViewType = typeof(VaultsUserControl);
                }

                applicationModel.ViewsModel.Navigate(nextViewType);

                return isCreated;
            }
            catch (Exception exception)
            {
                // Critical exceptions are rethrown at once with no navigation. Any other exception
                // first navigates to the view chosen so far and then rethrows with its stack trace
                // kept.
                if (ExceptionUtils.IsCritical(exception))
                {
                    throw ExceptionUtils.PreserveStackTrace(exception);
                }
                else
                {
                    applicationModel.ViewsModel.Navigate(nextViewType);
                    throw ExceptionUtils.PreserveStackTrace(exception);
                }
            }
        }

        /// <summary>
        /// Opens a storehouse and routes to a view. A letter with the main flag leads to
        /// LettersUserControl. Failing that, an account leads to LettersUserControl when a local
        /// account locator came back and to AccountsUserControl when it did not. With no account
        /// the route is VaultsUserControl, and a failed open stays on StorehouseUserControl.
        /// Example: no main-flag letter and HasAccount true with a null locator gives
        /// AccountsUserControl, and no account model is set.
        /// </summary>
        public static Boolean OpenStorehouse(ApplicationModel applicationModel, Boolean browseStorehouseFile, String storehousePassword)
        {
            ValidationUtils.ObjectHasContent(applicationModel, "applicationModel");

            Boolean isOpened = false;

            Type nextViewType = typeof(StorehouseUserControl);

            try
            {
                isOpened = applicationModel.OpenStorehouse(browseStorehouseFile, storehousePassword);

                IStorehouseProvider storehouseProvider = applicationModel.StorehouseProvider;
                StorehouseModel storehouseModel = applicationModel.StorehouseModel;
                // Stays null unless one of the two out-parameter checks fills it. In the else-if
                // branch, HasAccount replaces whatever HasLetterWithMainFlag wrote.
                Locator localAccountLocator = null;

                if (isOpened && applicationModel.StorehouseExists)
                {
                    if (ApplicationBackendStorehouse.HasLetterWithMainFlag(storehouseProvider, out localAccountLocator))
                    {
                        nextViewType = typeof(LettersUserControl);
                    }
                    else if (ApplicationBackendStorehouse.HasAccount(storehouseProvider, out localAccountLocator))
                    {
                        if (localAccountLocator != null)
                        {
                            nextViewType = typeof(LettersUserControl);
                        }
                        else
                        {
                            nextViewType = typeof(AccountsUserControl);
                        }
                    }
                    else
                    {
                        nextViewType = typeof(VaultsUserControl);
                    }
                }

                applicationModel.ViewsModel.Navigate(nextViewType);

                // The account model is selected only after navigation and only when a locator was
                // found.
                if (localAccountLocator != null)
                {
                    storehouseModel.SetAccountModel(localAccountLocator, false);
                }
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsCritical(exception))
                {
                    throw ExceptionUtils.PreserveStackTrace(exception);
                }
                else
                {
                    applicationModel.ViewsModel.Navigate(nextViewType);
                    throw ExceptionUtils.PreserveStackTrace(exception);
                }
            }

            // Can be false even though navigation to StorehouseUserControl already happened.
            return isOpened;
        }

        /// <summary>
        /// A recorded last storehouse file means the storehouse is reopened without browsing for a
        /// file. With no record, the first-run path runs instead.
        /// </summary>
        public static Boolean OpenOrCreateStorehouse(ApplicationModel applicationModel)
        {
            ValidationUtils.ObjectHasContent(applicationModel, "applicationModel");

            if (TextUtils.HasContent(applicationModel.Configuration.LastOpenedStorehouseFileName))
            {
                // With auto-start enabled, the default password
                // ImBackendConsts.StorehousePasswordDef is passed; otherwise the password is null.
                if (applicationModel.Configuration.AutoStartStorehouseWithApplication)
                {
                    Boolean storehouseIsOpen = OpenStorehouse(applicationModel, false, ImBackendConsts.StorehousePasswordDef);

                    // When the command line shows an auto-start, the application is made invisible
                    // after the open attempt, whatever its result.
                    if (AutoStartUtils.IsAutoStarting(applicationModel.CommandLineParameters))
                    {
                        Solrovex.Controls.ControlsUtils.SetApplicationVisibility(Solrovex.Controls.ApplicationVisibilities.Invisible);
                    }

                    return storehouseIsOpen;
                }
                else
                {
                    return OpenStorehouse(applicationModel, false, null);
                }
            }

            // First-run path: firewall setup and quick help are offered before the user chooses to
            // create or open a storehouse.
            ConfigureFirewall();
            QuickHelpWindow.ShowDialogInstance();

            String questionMessage = "It appears that this is the first time when you use the application, so a storehouse has to be created." +
                                     "\n\n" +
                                     "If you have previously created a storehouse, you should open it now.";

            ChoiceMessageResults result = ChoiceWindow.ShowDialog(questionMessage, "Create", "Open");

            // First (Create) calls CreateStorehouse, and Second (Open) opens with browsing
            // enabled. Any other result navigates to StorehouseUserControl and returns false.
            if (result == ChoiceMessageResults.First)
            {
                return CreateStorehouse(applicationModel);
            }
            else if (result == ChoiceMessageResults.Second)
            {
                return OpenStorehouse(applicationModel, true, null);
            }
            else
            {
                applicationModel.ViewsModel.Navigate(typeof(StorehouseUserControl));
                return false;
            }
        }

        /// <summary>
        /// Shows the application configuration dialog. When it is accepted, the configuration is
        /// saved, and the storehouse model is restarted only if the action processor settings
        /// differ.
        /// </summary>
        public static void EditApplicationConfiguration(ApplicationModel applicationModel)
        {
            ValidationUtils.ObjectHasContent(applicationModel, "applicationModel");

            // The snapshot is taken before the dialog so it can be compared with the configuration
            // afterwards.
            ActionProcessorConfiguration initialActionProcessorConfiguration = Cloner.Deep(applicationModel.Configuration.ActionProcessor);

            ApplicationConfigurationModel applicationConfigurationModel = new ApplicationConfigurationModel(applicationModel);
            ApplicationConfigurationWindow applicationConfigurationWindow = new ApplicationConfigurationWindow(applicationConfigurationModel);

            // A cancelled dialog returns before anything is saved.
            if (!ControlsUtils.ShowDialog(applicationConfigurationWindow))
            {
                return;
            }

            // Saved after every accepted dialog, even when nothing was changed.
            applicationModel.Configuration.Save();

            // With no storehouse model loaded, nothing is restarted. Otherwise the hash-equality
            // serializer compares the snapshot with the current action processor settings.
            if (applicationModel.StorehouseModel != null)
            {
                IHashSerializer hashSerializer = applicationModel.AlgorithmPool.GetHashSerializerForEquality();
                Boolean actionProcessorConfigurationHasChanged = !hashSerializer.EqualDocuments(initialActionProcessorConfiguration, applicationModel.Configuration.ActionProcessor);

                if (actionProcessorConfigurationHasChanged)
                {
                    applicationModel.StorehouseModel.Restart(true);
                }
            }
        }

        /// <summary>
        /// Edits the open storehouse's configuration. Changes are committed in a transaction only
        /// when the hash comparison finds a difference, and the storehouse model is restarted only
        /// if the processing port was modified.
        /// </summary>
        public static void EditStorehouseConfiguration(ApplicationModel applicationModel)
        {
            ValidationUtils.ObjectHasContent(applicationModel, "applicationModel");

            IStorehouseProvider storehouseProvider = applicationModel.StorehouseProvider;

            // With no storehouse open, there is nothing to edit.
            if (storehouseProvider == null)
            {
                return;
            }

            ImStorehouseConfiguration storehouseConfiguration = StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(storehouseProvider, SheafLocks.Unchanged);
            // The dialog receives storehouseConfiguration itself, so this clone keeps the values
            // from before any edits for the comparison.
            ImStorehouseConfiguration initialStorehouseConfiguration = Cloner.Deep(storehouseConfiguration);

            StorehouseConfigurationWindow storehouseConfigurationWindow = new StorehouseConfigurationWindow(storehouseConfiguration);

            if (!ControlsUtils.ShowDialog(storehouseConfigurationWindow))
            {
                return;
            }

            // The port from the dialog is recorded in the listener list before the comparison, so
            // a port change counts as a configuration change.
            storehouseConfiguration.ActionServiceListeners.AddOrUpdateAsMostRecent(storehouseConfigurationWindow.ProcessingPort, storehouseConfigurationWindow.RemoveOlderProcessingPorts);

            IHashSerializer hashSerializer = applicationModel.AlgorithmPool.GetHashSerializerForEquality();
            Boolean storehouseConfigurationHasChanged = !hashSerializer.EqualDocuments(initialStorehouseConfiguration, storehouseConfiguration);

            // With no difference, there is no transaction and no restart.
            if (!storehouseConfigurationHasChanged)
            {
                return;
            }

            IStorehouseTransaction storehouseTransaction = storehouseProvider.CreateTransaction();

            try
            {
                storehouseTransaction.UpdateConfiguration(storehouseConfiguration);
                storehouseTransaction.Commit();
            }
            catch (Exception exception)
            {
                // A failed update or commit is rolled back and rethrown, so the restart below is
                // skipped.
                storehouseTransaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }

            // Other committed changes take effect without a restart; only a modified processing
            // port triggers one.
            if (storehouseConfigurationWindow.ProcessingPortWasModified)
            {
                applicationModel.StorehouseModel.Restart(true);
            }
        }

        public static void ConfigureFirewall()
        {
            String firewallQuestion = "Do you want to automatically configure the Windows Firewall?" +
                                      "\n\n" +
                                      "If you are sure that Solrovex must not access the network, choose \"No\"." +
                                      "\n\n" +
                                      "If you are not sure what to do, choose \"Yes\".";

            // Any answer other than Yes leaves the firewall untouched.
            if (MessageWindow.ShowDialog(firewallQuestion, MessageWindowModes.YesNo) != QueryMessageResults.Yes)
            {
                return;
            }

            // The helper executable is expected in the application's own folder.
            String firewallHelperFileName = FileUtils.MakeFullName(AssemblyUtils.ApplicationFolderName, "Solrovex.ConfigureFirewall.exe");
            // With the application file C:\App\Solrovex.exe, the arguments are: Solrovex.Im
            // "C:\App\Solrovex.exe".
            String firewallHelperArguments = String.Format("{0} \"{1}\"", "Solrovex.Im", AssemblyUtils.ApplicationFileName);
            FileUtils.RunSystemCommand(firewallHelperFileName, firewallHelperArguments);
        }
    }
}
