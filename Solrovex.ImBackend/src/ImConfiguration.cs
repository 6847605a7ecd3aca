/*
 * Holds the application's stored settings. Each [Serialize] property wraps a private field, and
 * most setters raise a property-changed notification so bound views can follow the change. Fields
 * start from the public ...Def constants, and the constructor fills in the two notification sound
 * paths from the Windows folder. Four object-valued settings are built lazily on first read while
 * their field is still null. Load reads the file named by FileTitle through the base class and
 * then copies the four logging settings into LogManager; Save writes back with the pool's XML
 * serializer.
 */
using System;
using System.IO;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;

using Kernel = Solrovex.Kernel;

using Solrovex.ActionProcessor;
using Solrovex.ActionClient;
using Solrovex.ApplicationDocuments;
using Solrovex.ApplicationBackend;
using Solrovex.BuildInfo;
using Solrovex.Controls;
using Solrovex.Cloning;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Networking;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Solrovex.CoreDocuments;
using Solrovex.StarkDocuments;
using Solrovex.ImDocuments;
using Solrovex.PeerDocuments;
using Solrovex.DatabaseStorehouse;

namespace Solrovex.ImBackend
{
	public class ImConfiguration : StorableConfiguration
	{
		
		/// <summary>
		/// Only a file title, not a path: Load joins it with the application data folder through
		/// AssemblyUtils.GetApplicationDataFileName.
		/// </summary>
		public const string     FileTitle                               = "App.vconfig";
		
		/// <summary>
		/// Both debug switches start off, and the field initializers below take these values.
		/// </summary>
		public const bool LogDebugMessagesDef							= false;
		public const bool SaveDebugMessagesDef							= false;
		
		/// <summary>
		/// Used only by the StorehouseAccess getter when no access object is held yet. The provider
		/// is named by a type name string, so renaming that class is not caught at compile time.
		/// </summary>
		public const string StorehouseProviderTypeName					= "Solrovex.MsSqlCeDatabase.MsSqlCeDatabaseProvider";
		/// <summary>
		/// Connection string template for that default access. The braced names are placeholders,
		/// not literal values, and this class does not fill them in.
		/// </summary>
		public const string DatabaseConnectionTemplate					= "Data source='{StorehouseFileName}'; Max database size=4091; File mode=Read Write; Encryption mode=Engine Default; Persist security info=False; Password={StorehouseAttachmentsPassword}; Enlist=False; Default lock timeout=5000; Autoshrink threshold=100;";

		public const bool AutoStartApplicationWithSystemDef				= true;
		public const bool AutoStartStorehouseWithApplicationDef			= true;
		
		public const bool SendDraftLetterWithPlainEnterDef				= true;
		public const bool MandatoryAccountAliasWhenSendingLetterDef		= false;
		public const bool ShowStateTimeInLettersDef						= true;
		public const bool ShowLettersSeparatorDef						= false;
		public const bool ShowPeerDirectionIndicatorInLettersDef		= true;
		public const bool ShowFullSizedEmoticonsInLettersDef			= false;
		/// <summary>
		/// Default for the preview count; the setter checks any new value against the bounds 1 and
		/// 3.
		/// </summary>
		public const int  ShowPreviewsForAttachedImageFilesCountDef		= 3;
		public const bool ShowLetterMessageSummaryInDesktopNotificationDef = false;

		public const bool AllowAudioNotificationDef						= true;
		/// <summary>
		/// These names are relative to the Windows folder, and the constructor joins them with it.
		/// The first pair is used on Windows 8 or later, and the pair ending in Windows7 is used on
		/// earlier systems.
		/// </summary>
		public const string BellAudioNotificationFileNameDef			= @"Media\Ring02.wav";
		public const string HornAudioNotificationFileNameDef			= @"Media\Ring08.wav";
		public const string BellAudioNotificationFileNameDefWindows7	= @"Media\Ringout.wav";
		public const string HornAudioNotificationFileNameDefWindows7	= @"Media\Notify.wav";

		/// <summary>
		/// All three play command lines share the same default text. {PlaylistFileName} is a
		/// placeholder this class leaves untouched, and the doubled quotes in these verbatim
		/// strings yield literal quotes around the executable path and the playlist name.
		/// </summary>
		public const string PlayVideoFilesCommandLineDef                = @"""C:\Program Files (x86)\VideoLAN\VLC\vlc.exe"" --one-instance --no-qt-video-autoresize --playlist-enqueue --playlist-tree --playlist-autostart --no-video-title-show ""{PlaylistFileName}""";
		public const string PlayAudioFilesCommandLineDef                = @"""C:\Program Files (x86)\VideoLAN\VLC\vlc.exe"" --one-instance --no-qt-video-autoresize --playlist-enqueue --playlist-tree --playlist-autostart --no-video-title-show ""{PlaylistFileName}""";
		public const string PlayImageFilesCommandLineDef                = @"""C:\Program Files (x86)\VideoLAN\VLC\vlc.exe"" --one-instance --no-qt-video-autoresize --playlist-enqueue --playlist-tree --playlist-autostart --no-video-title-show ""{PlaylistFileName}""";

        public ImConfiguration()
		{
			// GetFolderPath returns an empty string when the folder does not exist, and the check
			// below relies on that.
			var specFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			// Away from Windows there is no Windows folder and no system sound to name, so both
			// file names stay unset.
			if (TextUtils.NoContent(specFolder))
				return;
			
			// Only the joined full paths are stored in the properties. Because the properties are
			// assigned through their setters, change notifications are already raised during
			// construction.
			if (SystemUtils.IsOsAtLeastWindows8())
			{
				BellAudioNotificationFileName               = FileUtils.MakeFullName(specFolder, BellAudioNotificationFileNameDef);
				HornAudioNotificationFileName               = FileUtils.MakeFullName(specFolder, HornAudioNotificationFileNameDef);
			}
			else
			{
				BellAudioNotificationFileName               = FileUtils.MakeFullName(specFolder, BellAudioNotificationFileNameDefWindows7);
				HornAudioNotificationFileName               = FileUtils.MakeFullName(specFolder, HornAudioNotificationFileNameDefWindows7);
			}
		}

        /// <summary>
        /// Setting this does not touch LogManager; Load is where the value is copied there. The
        /// same holds for the other three logging settings.
        /// </summary>
        [Serialize]
		public bool LogDebugMessages
		{
			get { return _LogDebugMessages; }
			set
			{
				_LogDebugMessages = value;
				OnPropertyChanged("LogDebugMessages");
			}
		}

        [Serialize]
        public bool SaveDebugMessages
        {
            get { return _SaveDebugMessages; }
            set
            {
                _SaveDebugMessages = value;
                OnPropertyChanged("SaveDebugMessages");
            }
        }

        /// <summary>
        /// Null by default, and Load passes it to LogManager as it is.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public string LogMessagesWhitelist
        {
            get { return _LogMessagesWhitelist; }
            set
            {
                _LogMessagesWhitelist = value;
                OnPropertyChanged("LogMessagesWhitelist");
            }
        }
		
		[Serialize(MustBeDeserialized = false)]
		public string LogMessagesBlacklist
		{
			get { return _LogMessagesBlacklist; }
			set
			{
				_LogMessagesBlacklist = value;
				OnPropertyChanged("LogMessagesBlacklist");
			}
		}
		
		/// <summary>
		/// The setter stores the field and then calls AutoStartUtils.Set with the new value. There
		/// is no equality check, so every assignment acts outside this object, even when the value
		/// is unchanged.
		/// </summary>
		[Serialize(MustBeDeserialized = false)]
		public bool AutoStartApplicationWithSystem
		{
			get { return _AutoStartApplicationWithSystem; }
			set
			{
				_AutoStartApplicationWithSystem = value;
				
				AutoStartUtils.Set(AutoStartApplicationWithSystem);
				
				OnPropertyChanged("AutoStartApplicationWithSystem");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool AutoStartStorehouseWithApplication
		{
			get { return _AutoStartStorehouseWithApplication; }
			set
			{
				_AutoStartStorehouseWithApplication = value;
				OnPropertyChanged("AutoStartStorehouseWithApplication");
			}
		}

        /// <summary>
        /// Lazily built: a read while the field is null creates a DatabaseAccess from the two
        /// constants above and keeps it, so later reads return that same instance. The setter
        /// checks the value with ValidationUtils.ObjectHasContent and raises no change
        /// notification.
        /// </summary>
        [Serialize]
        public IStorehouseAccess StorehouseAccess
        {
            get
            {
                if (_StorehouseAccess != null)
                    return _StorehouseAccess;

                // Create and assign standard storehouse access.
                //
                _StorehouseAccess = new DatabaseAccess(StorehouseProviderTypeName, DatabaseConnectionTemplate);
                return _StorehouseAccess;
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, "StorehouseAccess");
                _StorehouseAccess = value;
            }
        }

        /// <summary>
        /// Follows the same lazy pattern as StorehouseAccess, but the default comes from
        /// AlgorithmPool.Instance. Simply reading this property is enough to create and keep that
        /// default.
        /// </summary>
        [Serialize]
        public ActionProcessorConfiguration ActionProcessor
        {
            get
            {
                if (_ActionProcessor != null)
                    return _ActionProcessor;

                // Create and assign standard action processor.
                //
                _ActionProcessor = AlgorithmPool.Instance.GetActionProcessorConfiguration();
                return _ActionProcessor;
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, "ActionProcessor");
                _ActionProcessor = value;
            }
        }

        /// <summary>
        /// Follows the same pattern: the default listener template is fetched from
        /// AlgorithmPool.Instance on the first read and kept afterwards.
        /// </summary>
        [Serialize]
        public ActionServiceListenerConfiguration ActionServiceListenerTemplate
        {
            get
            {
                if (_ActionServiceListenerTemplate != null)
                    return _ActionServiceListenerTemplate;

                _ActionServiceListenerTemplate = AlgorithmPool.Instance.GetActionServiceListenerConfiguration();
                return _ActionServiceListenerTemplate;
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, "ActionServiceListenerTemplate");
                _ActionServiceListenerTemplate = value;
            }
        }

        [Serialize(MustBeDeserialized = false)]
		public bool SendDraftLetterWithPlainEnter
		{
			get { return _SendDraftLetterWithPlainEnter; }
			set
			{
				_SendDraftLetterWithPlainEnter = value;
				OnPropertyChanged("SendDraftLetterWithPlainEnter");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool MandatoryAccountAliasWhenSendingLetter
		{
			get { return _MandatoryAccountAliasWhenSendingLetter; }
			set
			{
				_MandatoryAccountAliasWhenSendingLetter = value;
				OnPropertyChanged("MandatoryAccountAliasWhenSendingLetter");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool ShowStateTimeInLetters
		{
			get { return _ShowStateTimeInLetters; }
			set
			{
				_ShowStateTimeInLetters = value;
				OnPropertyChanged("ShowStateTimeInLetters");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool ShowLettersSeparator
		{
			get { return _ShowLettersSeparator; }
			set
			{
				_ShowLettersSeparator = value;
				OnPropertyChanged("ShowLettersSeparator");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool ShowPeerDirectionIndicatorInLetters
		{
			get { return _ShowPeerDirectionIndicatorInLetters; }
			set
			{
				_ShowPeerDirectionIndicatorInLetters = value;
				OnPropertyChanged("ShowPeerDirectionIndicatorInLetters");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool ShowFullSizedEmoticonsInLetters
		{
			get { return _ShowFullSizedEmoticonsInLetters; }
			set
			{
				_ShowFullSizedEmoticonsInLetters = value;
				OnPropertyChanged("ShowFullSizedEmoticonsInLetters");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public int ShowPreviewsForAttachedImageFilesCount
		{
			get { return _ShowPreviewsForAttachedImageFilesCount; }
			set
			{
				// The range check runs before the field is written and before any notification is
				// raised.
				ValidationUtils.Integer(value, 1, 3, "ShowPreviewsForAttachedImageFilesCount");
				_ShowPreviewsForAttachedImageFilesCount = value;
				OnPropertyChanged("ShowPreviewsForAttachedImageFilesCount");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public bool ShowLetterMessageSummaryInDesktopNotification
		{
			get { return _ShowLetterMessageSummaryInDesktopNotification; }
			set
			{
				_ShowLetterMessageSummaryInDesktopNotification = value;
				OnPropertyChanged("ShowLetterMessageSummaryInDesktopNotification");
			}
		}

		/// <summary>
		/// Lazy like the other object-valued settings. GetInitializedInstance supplies the default
		/// set the first time this is read with a null field.
		/// </summary>
		[Serialize]
		public ShortCommands ShortCommands
		{
			get
			{
				if (_ShortCommands != null)
					return _ShortCommands;

				// Create the short commands.
				//
				_ShortCommands = ShortCommands.GetInitializedInstance();
				return _ShortCommands;
			}
			set
			{
				ValidationUtils.ObjectHasContent(value, "ShortCommands");
				_ShortCommands = value;
			}
		}

		[Serialize]
		public bool AllowAudioNotification
		{
			get { return _AllowAudioNotification; }
			set
			{
				_AllowAudioNotification = value;
				OnPropertyChanged("AllowAudioNotification");
			}
		}

		/// <summary>
		/// Stays null when the constructor found no Windows folder. A value set later may be any
		/// path, since no check is made here.
		/// </summary>
		[Serialize(MustBeDeserialized = false)]
		public string BellAudioNotificationFileName
		{
			get { return _BellAudioNotificationFileName; }
			set
			{
				_BellAudioNotificationFileName = value;
				OnPropertyChanged("BellAudioNotificationFileName");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public string HornAudioNotificationFileName
		{
			get { return _HornAudioNotificationFileName; }
			set
			{
				_HornAudioNotificationFileName = value;
				OnPropertyChanged("HornAudioNotificationFileName");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public string PlayVideoFilesCommandLine
		{
			get { return _PlayVideoFilesCommandLine; }
			set
			{
				_PlayVideoFilesCommandLine = value;
				OnPropertyChanged("PlayVideoFilesCommandLine");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public string PlayAudioFilesCommandLine
		{
			get { return _PlayAudioFilesCommandLine; }
			set
			{
				_PlayAudioFilesCommandLine = value;
				OnPropertyChanged("PlayAudioFilesCommandLine");
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public string PlayImageFilesCommandLine
		{
			get { return _PlayImageFilesCommandLine; }
			set
			{
				_PlayImageFilesCommandLine = value;
				OnPropertyChanged("PlayImageFilesCommandLine");
			}
		}

		/// <summary>
		/// Unlike most settings, this one and the window layout below raise no change notification,
		/// and their setters run no check. This one starts as a new instance, while the window
		/// layout starts null.
		/// </summary>
		[Serialize(MustBeDeserialized = false)]
		public TextOnImageConfiguration TextOnImageConfiguration
		{
			get { return _TextOnImageConfiguration; }
			set { _TextOnImageConfiguration = value; }
		}

		[Serialize(MustBeDeserialized = false)]
		public WindowLayoutConfiguration MainWindowLayoutConfiguration
		{
			get { return _MainWindowLayoutConfiguration; }
			set { _MainWindowLayoutConfiguration = value; }
		}

		[Serialize(MustBeDeserialized = false)]
		public string LastOpenedStorehouseFileName
		{
			get { return _LastOpenedStorehouseFileName; }
			set
			{
				_LastOpenedStorehouseFileName = value;
				OnPropertyChanged("LastOpenedStorehouseFileName");
			}
		}
		
		/// <summary>
		/// Reads the file from the application data folder through the base class and casts the
		/// result to ImConfiguration. The deserializer returned in d is not used here.
		/// </summary>
		public static ImConfiguration Load()
		{
			IDeserializer d;
			
			var cfg = (ImConfiguration)StorableConfiguration.Load(
				AssemblyUtils.GetApplicationDataFileName(null, FileTitle), 
				typeof(ImConfiguration),
				out d
			);
			
			// Logging is configured from the loaded values before the object is returned, so
			// callers get a LogManager that already matches the file.
			LogManager.LogDebugMessages             = cfg.LogDebugMessages;
			LogManager.SaveDebugMessages            = cfg.SaveDebugMessages;
			LogManager.LogMessagesWhitelist         = cfg.LogMessagesWhitelist;
			LogManager.LogMessagesBlacklist         = cfg.LogMessagesBlacklist;
			
			return cfg;
		}
		
		/// <summary>
		/// Writes through the base class using the pool's XML serializer. Load names no serializer
		/// and leaves the reading side to StorableConfiguration.Load.
		/// </summary>
		public void Save()
		{
			base.Save(AlgorithmPool.Instance.GetXmlSerializer());
		}

		bool _LogDebugMessages;
		bool _SaveDebugMessages;
		string _LogMessagesWhitelist;
		string _LogMessagesBlacklist;
		
		/// <summary>
		/// Each setting starts from its ...Def constant here, so a new instance holds the defaults
		/// before anything is loaded.
		/// </summary>
		bool _AutoStartApplicationWithSystem			= AutoStartApplicationWithSystemDef;
		bool _AutoStartStorehouseWithApplication		= AutoStartStorehouseWithApplicationDef;
		
		bool _SendDraftLetterWithPlainEnter				= SendDraftLetterWithPlainEnterDef;
		bool _MandatoryAccountAliasWhenSendingLetter	= MandatoryAccountAliasWhenSendingLetterDef;
		bool _ShowStateTimeInLetters					= ShowStateTimeInLettersDef;
		bool _ShowLettersSeparator						= ShowLettersSeparatorDef;
		bool _ShowPeerDirectionIndicatorInLetters		= ShowPeerDirectionIndicatorInLettersDef;
		bool _ShowFullSizedEmoticonsInLetters			= ShowFullSizedEmoticonsInLettersDef;
		int  _ShowPreviewsForAttachedImageFilesCount    = ShowPreviewsForAttachedImageFilesCountDef;
		bool _ShowLetterMessageSummaryInDesktopNotification = ShowLetterMessageSummaryInDesktopNotificationDef;

		/// <summary>
		/// These stay null until the first read of the matching property, or until a value is
		/// assigned; the getters above then create the defaults.
		/// </summary>
		IStorehouseAccess _StorehouseAccess;
        ActionProcessorConfiguration _ActionProcessor;
        ActionServiceListenerConfiguration	_ActionServiceListenerTemplate;

        ShortCommands _ShortCommands;
		
		bool _AllowAudioNotification = AllowAudioNotificationDef;
		/// <summary>
		/// These stay null until the constructor runs, which sets both of them on Windows.
		/// </summary>
		string _BellAudioNotificationFileName;
		string _HornAudioNotificationFileName;

        /// <summary>
        /// All three start from the same command line text.
        /// </summary>
        string _PlayVideoFilesCommandLine = PlayVideoFilesCommandLineDef;
		string _PlayAudioFilesCommandLine = PlayAudioFilesCommandLineDef;
		string _PlayImageFilesCommandLine = PlayImageFilesCommandLineDef;

        TextOnImageConfiguration _TextOnImageConfiguration = new TextOnImageConfiguration();
		WindowLayoutConfiguration _MainWindowLayoutConfiguration;

		string _LastOpenedStorehouseFileName;

	}
}
