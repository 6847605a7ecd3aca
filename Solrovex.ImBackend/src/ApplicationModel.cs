/*
 * Acts as the root model of the messaging application: the constructor wires the UI dispatcher,
 * the tray notification manager, the command-line arguments, the loaded configuration, and the
 * log, views and action host sub-models, each of which receives this instance. At most one
 * storehouse model is open at a time. Opening or creating one replaces and closes the previous one
 * and raises change notifications for every property derived from it. Log records reported by the
 * static LogManager are queued onto the dispatcher before they enter the log list. The tray
 * notification is recomputed from the open storehouse's letter and listener state, and Close saves
 * configuration and detaches from LogManager.
 */
using System;
using System.Windows;
using Solrovex.ApplicationDocuments;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;
using Solrovex.StarkDocuments;
using Solrovex.ImDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Solrovex.ActionProcessor;
using System.IO;
using Solrovex.ImBackend.Properties;
using Solrovex.Pnrp;
using Solrovex.Networking;
using System.ComponentModel;
using Solrovex.ActionService;
using Solrovex.ActionClient;
using Solrovex.BuildInfo;
using System.Windows.Threading;

#nullable enable

namespace Solrovex.ImBackend
{
    /// <summary>
    /// Raises property-change notifications through its NotifyPropertyChanged base. Every setter
    /// except AppViewWindowsManager is protected, so only this class and its subclasses can replace
    /// its parts.
    /// </summary>
    public class ApplicationModel : NotifyPropertyChanged, IModel, IDocument
    {
        //
        //  Fields.
        //

        private Dispatcher _Dispatcher = default!;
        private ApplicationNotificationManager _NotificationManager = default!;
        private string[] _CommandLineParameters = default!;
        private EmoticonManager _EmoticonManager = default!;
        private ImConfiguration _Configuration = default!;
        private LogRecordsModel _LogRecordsModel = default!;
        private FunctionViewsModel _ViewsModel = default!;
        /// <summary>
        /// Not assigned by the public constructor, so despite its non-nullable type it stays null
        /// until the StorehouseAccess setter runs.
        /// </summary>
        private IStorehouseAccess _StorehouseAccess = default!;
        /// <summary>
        /// Null while no storehouse is open; the StorehouseModel setter closes the held model when
        /// it is replaced.
        /// </summary>
        private StorehouseModel? _StorehouseModel = null;
        private ActionClientHost _ActionClientHost = default!;
        private ActionServiceHost _ActionServiceHost = default!;
        /// <summary>
        /// Assigned from outside through the public setter after construction and null until then.
        /// </summary>
        private IAppViewWindowsManager _AppViewWindowsManager = default!;

        //
        //  Constructors.
        //

        protected ApplicationModel()
        {
        }

        /// <summary>
        /// Order matters here. Dispatcher is set before the LogManager subscription at the end
        /// because the handler posts through it, and LogRecordsModel exists before that
        /// subscription so incoming records have a destination. Configuration is loaded before the
        /// sub-models are built, so it is already available when they receive this instance.
        /// </summary>
        public ApplicationModel(Dispatcher dispatcher, ApplicationNotificationManager notificationManager, string[] commandLineParameters)
        {
            // The Dispatcher and NotificationManager setters pass their value to
            // ValidationUtils.ObjectHasContent, while CommandLineParameters is stored without any
            // check.
            Dispatcher = dispatcher;
            NotificationManager = notificationManager;
            CommandLineParameters = commandLineParameters;
            Configuration = ImConfiguration.Load();
            LogRecordsModel = new LogRecordsModel(this);
            ViewsModel = new FunctionViewsModel(this);
            ActionClientHost = new ActionClientHost(this);
            ActionServiceHost = new ActionServiceHost(this);

            // Subscribing last means no record is forwarded before every field the handler uses is
            // assigned; Close removes this handler again.
            LogManager.Added += LogManager_Added;
        }

        //
        //  Properties.
        //

        [ReadOnly(true)]
        public Dispatcher Dispatcher
        {
            get => _Dispatcher;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Dispatcher));
                _Dispatcher = value;
            }
        }

        [ReadOnly(true)]
        public ApplicationNotificationManager NotificationManager
        {
            get => _NotificationManager;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(NotificationManager));
                _NotificationManager = value;
            }
        }

        [ReadOnly(true)]
        public string[] CommandLineParameters
        {
            get => _CommandLineParameters;
            protected set
            {
                _CommandLineParameters = value;
            }
        }

        [ReadOnly(true)]
        public EmoticonManager EmoticonManager
        {
            // Built lazily on first read from the bundled emoticon configuration resource and the
            // custom emoticons folder, then cached; a value assigned through the setter is
            // returned instead.
            get
            {
                if (_EmoticonManager is not null)
                    return _EmoticonManager;
                _EmoticonManager = new(Solrovex.ImBackend.Properties.Resources.EmoticonManagerConfiguration, AlgorithmPool.GetCustomEmoticonsFolderName());
                return _EmoticonManager;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(EmoticonManager));
                _EmoticonManager = value;
            }
        }

        [ReadOnly(true)]
        public ImConfiguration Configuration
        {
            get => _Configuration;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Configuration));
                _Configuration = value;
            }
        }

        /// <summary>
        /// Always the shared AlgorithmPool.Instance, not a per-model object.
        /// </summary>
        [ReadOnly(true)]
        public AlgorithmPool AlgorithmPool
            => AlgorithmPool.Instance;

        [ReadOnly(true)]
        [PropertyChanged(false)]
        public LogRecordsModel LogRecordsModel
        {
            get => _LogRecordsModel;
            protected set
            {
                _LogRecordsModel = value;
                OnPropertyChanged(nameof(LogRecordsModel));
            }
        }

        [ReadOnly(true)]
        [PropertyChanged(false)]
        public FunctionViewsModel ViewsModel
        {
            get => _ViewsModel;
            protected set
            {
                _ViewsModel = value;
                OnPropertyChanged(nameof(ViewsModel));
            }
        }

        [ReadOnly(true)]
        [PropertyChanged(false)]
        public IStorehouseAccess StorehouseAccess
        {
            get => _StorehouseAccess;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(StorehouseAccess));
                _StorehouseAccess = value;
                OnPropertyChanged(nameof(StorehouseAccess));
            }
        }

        [PropertyChanged(false)]
        [CascadeDisposed]
        [ReadOnly(true)]
        public StorehouseModel? StorehouseModel
        {
            get => _StorehouseModel;
            // Closes the model being replaced before storing the new value. It then raises change
            // notifications for this property and for the four properties computed from it, so
            // bindings to the provider, the existence flag and both visibilities refresh together.
            protected set
            {
                if (_StorehouseModel is not null)
                    _StorehouseModel.Close();
                _StorehouseModel = value;
                OnPropertyChanged(nameof(StorehouseModel));
                OnPropertyChanged(nameof(StorehouseProvider));
                OnPropertyChanged(nameof(StorehouseExists));
                OnPropertyChanged(nameof(HasStorehouseModelVisibility));
                OnPropertyChanged(nameof(MissingStorehouseModelVisibility));
            }
        }

        [PropertyChanged(false)]
        [ReadOnly(true)]
        public IStorehouseProvider? StorehouseProvider
        {
            // Null when no storehouse is open; otherwise the open model's provider.
            get
            {
                if (StorehouseModel is null)
                    return default!;
                return StorehouseModel.StorehouseProvider;
            }
        }

        [PropertyChanged(false)]
        [ReadOnly(true)]
        public bool StorehouseExists
        {
            get
            {
                if (StorehouseModel is null)
                    return false;
                return StorehouseModel.StorehouseExists;
            }
        }

        /// <summary>
        /// Complementary pair: exactly one of HasStorehouseModelVisibility and
        /// MissingStorehouseModelVisibility is Visible at any moment, depending only on whether
        /// StorehouseModel is null.
        /// </summary>
        [ReadOnly(true)]
        public Visibility HasStorehouseModelVisibility
        {
            get
            {
                if (StorehouseModel is null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        [ReadOnly(true)]
        public Visibility MissingStorehouseModelVisibility
        {
            get
            {
                if (StorehouseModel is not null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        [ReadOnly(true)]
        [PropertyChanged(false)]
        public ActionClientHost ActionClientHost
        {
            get => _ActionClientHost;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionClientHost));
                _ActionClientHost = value;
            }
        }

        [ReadOnly(true)]
        [PropertyChanged(false)]
        public ActionServiceHost ActionServiceHost
        {
            get => _ActionServiceHost;
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionServiceHost));
                _ActionServiceHost = value;
            }
        }

        public IAppViewWindowsManager AppViewWindowsManager
        {
            get => _AppViewWindowsManager;
            set
            {
                ValidationUtils.ObjectHasContent(value, nameof(AppViewWindowsManager));
                _AppViewWindowsManager = value;
            }
        }

        //
        //  Methods.
        //

        private void LogManager_Added(LogRecord? logRecord)
        {
            // sanity
            if (LogRecordsModel is null || logRecord is null)
                return;

            // add the log record on the ui thread:
            Dispatcher.BeginInvoke(
                    new Action(() => AddLogRecordOnUiThread(logRecord)),
                    DispatcherPriority.Background);
        }

        /// <summary>
        /// The {0} placeholder is filled with 16, so the dialog reads "will retry to send them for
        /// 16 days".
        /// </summary>
        private static string GetClosingMessage()
        {
            string closingMessage = "Are you sure that you want to close the application?\n\nThe application has to run if you want to receive letters. The applications of your contacts who try to send you letters while this application is closed, will retry to send them for {0} days.\n\nThe application has to run if you want it to retry sending the letters which were not yet sent.\n\nAll the transient letters will be deleted, so any such letter which was not yet sent will be lost.";
            int payAttentionForReceivedLetterDays = 16;
            return string.Format(closingMessage, payAttentionForReceivedLetterDays);
        }

        /// <summary>
        /// Runs on the dispatcher thread, queued by LogManager_Added at Background priority, so log
        /// traffic yields to input and rendering work.
        /// </summary>
        private void AddLogRecordOnUiThread(LogRecord? logRecord)
        {
            // sanity
            if (LogRecordsModel is null)
                return;

            try
            {
                // add the new logRecord to the log records model:
                LogRecordsModel.AddLogRecord(logRecord);
            }
            catch (Exception exc)
            {
                // Critical exceptions are rethrown with their original stack trace. Any other
                // failure is logged and then rethrown wrapped in BackgroundOperationException.
                if (exc.IsCritical())
                    throw exc.PreserveStackTrace();

                // log:
                LogManager.Add(exc);

                throw new BackgroundOperationException(exc);
            }
        }

        /// <summary>
        /// Picks one tray notification by precedence: a received letter wins, and otherwise the
        /// ActionServiceManager listener state decides. Does nothing if either argument is null.
        /// </summary>
        public static void SetNotification(StorehouseModel? storehouseModel, ApplicationNotificationManager notificationManager)
        {
            // sanity
            if (storehouseModel is null || notificationManager is null)
                return;

            // check whether to set the notification to something custom:
            bool alternativePeerAddressWillBeAccepted = storehouseModel.ActionServiceManager is not null &&
                storehouseModel.ActionServiceManager.PeerIsOnline &&
                storehouseModel.ApplicationModel.Configuration.ActionProcessor.UseUpnResolvers &&
                PnrpUtils.IsGlobalCloudAvailable();
            // The flag above is true only when a service manager exists, its peer is online, UPN
            // resolvers are enabled in configuration and the PNRP global cloud is available. A
            // received letter notifies NewTransientLetter stamped with the last received letter
            // time and returns early.
            if (storehouseModel.LettersModel is not null && storehouseModel.LettersModel.HasReceivedLetter)
            {
                string notificationTooltip = ApplicationBackendUtils.GetApplicationNotificationTooltip(ApplicationNotifications.NewTransientLetter, alternativePeerAddressWillBeAccepted);
                notificationManager.Notify(ApplicationNotifications.NewTransientLetter, storehouseModel.LettersModel.LastReceivedLetterTime, notificationTooltip);
                return;
            }
            // Without an ActionServiceManager the state defaults to AllRegistered, which yields
            // the Standard notification.
            ActionServiceManagerStates actionServiceManagerState = storehouseModel.ActionServiceManager is not null ? storehouseModel.ActionServiceManager.AreAllRegisteredAndListening() : ActionServiceManagerStates.AllRegistered;

            if (actionServiceManagerState == ActionServiceManagerStates.NotAllRegistered)
            {
                // The null-forgiving operator holds because a null manager maps to AllRegistered,
                // never NotAllRegistered. The tooltip depends only on UseUpnResolvers, but the
                // notification becomes ErrorsUpn only if the alternative-peer flag is also true.
                // For example, UseUpnResolvers true with the peer offline gives an ErrorsUpn
                // tooltip on an ErrorsNaked notification.
                string notificationTooltip = ApplicationBackendUtils.GetApplicationNotificationTooltip(storehouseModel.ActionServiceManager!.UseUpnResolvers ? ApplicationNotifications.ErrorsUpn : ApplicationNotifications.ErrorsNaked, alternativePeerAddressWillBeAccepted);
                ApplicationNotifications notification = storehouseModel.ActionServiceManager.UseUpnResolvers && alternativePeerAddressWillBeAccepted ? ApplicationNotifications.ErrorsUpn : ApplicationNotifications.ErrorsNaked;
                notificationManager.Notify(notification, DateTime.UtcNow, notificationTooltip);
            }
            else if (actionServiceManagerState == ActionServiceManagerStates.AllRegistered)
            {
                string notificationTooltip = ApplicationBackendUtils.GetApplicationNotificationTooltip(ApplicationNotifications.Standard, alternativePeerAddressWillBeAccepted);
                notificationManager.Notify(ApplicationNotifications.Standard, DateTime.UtcNow, notificationTooltip);
            }
            else if (actionServiceManagerState != ActionServiceManagerStates.RegisteredAndListening)
            {
                // RegisteredAndListening passes through without notifying, leaving the current
                // notification as it is. Any state not covered by these branches reaches this
                // throw.
                throw ValidationUtils.Unhandled(actionServiceManagerState, "serviceManagerState");
            }
        }

        public bool CheckMaintenance()
        {
            bool isMaintenanceMode = false;
            return isMaintenanceMode;
        }

        /// <summary>
        /// Shuts down in a fixed order. The open storehouse is closed first, and SaveUi on the
        /// layout configuration runs before Configuration.Save. Then notifications end, the current
        /// registration is cleared, and the LogManager handler is detached so the static event no
        /// longer references this instance.
        /// </summary>
        public void Close()
        {
            if (StorehouseModel is not null)
                StorehouseModel.Close();
            if (Configuration.MainWindowLayoutConfiguration is not null)
                Configuration.MainWindowLayoutConfiguration.SaveUi();
            Configuration.Save();
            NotificationManager.Close();
            ViewsModel.CurrentRegistration = null;
            LogManager.Added -= LogManager_Added;
        }

        /// <summary>
        /// Returns the mode the caller should apply: Cancel both when cancelled and after closing,
        /// and CceptedMinimize when the application stays running. A No answer to the
        /// CheckForQuestion dialog returns CceptedMinimize at once, skipping the minimize steps
        /// below.
        /// </summary>
        public ApplicationCloseModes CloseOrMinimize(ApplicationCloseModes applicationCloseMode, double timePassedFromLastReceivedLetterTimeToClearIt)
        {
            // check passed option:
            if (applicationCloseMode == ApplicationCloseModes.Cancel)
                return ApplicationCloseModes.Cancel;
            else if (applicationCloseMode == ApplicationCloseModes.Close)
            {
                Close();
                return ApplicationCloseModes.Cancel;
            }
            else if (applicationCloseMode == ApplicationCloseModes.CheckForQuestion)
            {
                QueryMessageResults closeApplication = MessageWindow.ShowDialog(GetClosingMessage(), MessageWindowModes.QuestionYesNo);
                if (closeApplication == QueryMessageResults.Yes)
                {
                    Close();
                    return ApplicationCloseModes.Cancel;
                }
                else
                    return ApplicationCloseModes.CceptedMinimize;
            }

            // minimize:
            if (StorehouseModel is not null && StorehouseModel.LettersModel is not null)
                StorehouseModel.LettersModel.ClearLastReceivedLetterTime(timePassedFromLastReceivedLetterTimeToClearIt);
            // Any mode other than Cancel, Close or CheckForQuestion reaches here. The letters
            // model first receives the given interval through ClearLastReceivedLetterTime, and
            // then the application is hidden.
            ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.NotVisible);
            return ApplicationCloseModes.CceptedMinimize;
        }

        /// <summary>
        /// Shorthand overloads that use this model's NotificationManager; the parameterless one
        /// also uses the open StorehouseModel.
        /// </summary>
        public void SetNotification()
            => SetNotification(StorehouseModel, NotificationManager);

        public void SetNotification(StorehouseModel? storehouseModel)
            => SetNotification(storehouseModel, NotificationManager);

        /// <summary>
        /// Shows the Standard notification immediately. Its tooltip is built with the
        /// alternative-peer flag fixed to true, without consulting configuration or network state.
        /// </summary>
        public void NotifyOnStart()
        {
            // sanity
            if (NotificationManager is null)
                return;

            // notify:
            NotificationManager.Notify(ApplicationNotifications.Standard, DateTime.UtcNow, ApplicationBackendUtils.GetApplicationNotificationTooltip(ApplicationNotifications.Standard, true));
        }

        /// <summary>
        /// Acts only when a storehouse is open and its letters model reports a received letter.
        /// </summary>
        public void EnsureNewLetterNotificationInTaskbar()
        {
            // sanity
            if (StorehouseModel is null || NotificationManager is null)
                return;
            if (StorehouseModel.LettersModel is null || !StorehouseModel.LettersModel.HasReceivedLetter)
                return;

            NotificationManager.EnsureNewLetterNotificationInTaskbar();
        }

        /// <summary>
        /// Passes the current storehouse's file name, if any, and the folder of the last opened
        /// storehouse to ImBackendStorehouse.CreateStorehouse. A null result leaves the current
        /// storehouse open and returns false.
        /// </summary>
        public bool CreateStorehouse()
        {
            string? fileName = StorehouseProvider is not null ? StorehouseProvider.FileName : null;
            IStorehouseProvider? storehouseProvider = ImBackendStorehouse.CreateStorehouse(AlgorithmPool, Configuration.StorehouseAccess, Configuration.ActionServiceListenerTemplate, Path.GetDirectoryName(Configuration.LastOpenedStorehouseFileName), fileName);
            if (storehouseProvider is not null)
            {
                // Assigning null first closes the current model through the setter, so the next
                // assignment finds nothing left to close. The new file name is then remembered,
                // and OpenStorehouse starts from it.
                StorehouseModel = null;
                StorehouseModel = new StorehouseModel(this, storehouseProvider);

                Configuration.LastOpenedStorehouseFileName = storehouseProvider.FileName;
            }
            return storehouseProvider is not null;
        }

        /// <summary>
        /// Passes the last opened file name, the browse flag, the password and the pool's
        /// serializer to ImBackendStorehouse.OpenStorehouse. On success the open model is replaced
        /// and the file name is remembered, exactly as in CreateStorehouse.
        /// </summary>
        public bool OpenStorehouse(bool browseStorehouseFile, string storehousePassword)
        {
            IStorehouseProvider? storehouseProvider = ImBackendStorehouse.OpenStorehouse(Configuration.StorehouseAccess, Configuration.LastOpenedStorehouseFileName, browseStorehouseFile, storehousePassword, AlgorithmPool.GetSerializer());
            if (storehouseProvider is not null)
            {
                StorehouseModel = null;
                StorehouseModel = new StorehouseModel(this, storehouseProvider);

                Configuration.LastOpenedStorehouseFileName = storehouseProvider.FileName;
            }
            return storehouseProvider is not null;
        }

        /// <summary>
        /// Applies the file names to the emoticon configuration. It then clears ImagePreviewsCache
        /// and asks the letters list to refresh, so previews built from the old set are dropped.
        /// </summary>
        public void UpdateWithCustomEmoticons(Strings? fileNames)
        {
            // sanity
            if (EmoticonManager is null)
                return;
            // update:
            EmoticonManager.Configuration.UpdateWithCustomEmoticons(fileNames);

            ImagePreviewsCache.Clear();
            if (StorehouseModel is not null && StorehouseModel.LettersModel is not null)
                StorehouseModel.LettersModel.NotifyRefreshList();
        }

        /// <summary>
        /// Copies image files from the given paths into the custom emoticons folder, then rereads
        /// the whole folder. The list passed on therefore holds both earlier and newly copied
        /// emoticons.
        /// </summary>
        public void UpdateWithCustomEmoticons(string[]? fileNames)
        {
            // sanity
            if (EmoticonManager is null)
                return;

            // copy the files in a custom destination which cannot be selected:
            FileUtils.CopyFolderContent(fileNames!, AlgorithmPool.GetCustomEmoticonsFolderName(), FileExtensions.ImageFile);

            // collect the file names:
            Strings? fileNamesStr = new();
            FileUtils.CollectFileNamesFromFolder(AlgorithmPool.GetCustomEmoticonsFolderName(), fileNamesStr);

            // update with the new emoticons from the destination folder:
            UpdateWithCustomEmoticons(fileNamesStr);

            // clear tooltip:
            TooltipWindow.ShowTooltip();
        }
    }
}
