namespace Solrovex.Kernel {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Threading;
	using Solrovex.Kernel.Serialization;

	/// <summary>
	/// Manages logging for the current thread.
	/// <para>The <c>LogManager</c>'s <see cref="LogManager.LogDebugMessages">static methods</see> dispatch available messages to
	/// the console and a log file.  Debug messages are only dispatched if <see cref="LogManager.LogDebugMessages"/> is true.  <see cref="LogManager"/> also offers
	/// elapsed time measuring facilities.</para>
	/// <para>A non-debug message is saved in a file (by default <see cref="LogManager.CurrentLogFileNameDef"/>) if it is to be saved or if
	/// <see cref="LogRecord.Mode"/> is different from <see cref="LogRecordModes.Info"/>.</para>
	/// </summary>
	public class LogManager {
		#region Constants
		/// <summary>
		/// The name of the folder where log files are saved within the user local application data folder.
		/// </summary>
		public const string LogsFolderName = "Logs";
		/// <summary>
		/// The default current (ongoing) log file name, saved under <see cref="LogManager.LogFolderName"/>.
		/// </summary>
		public const string CurrentLogFileNameDef = "CurrentLog.txt";
		/// <summary>
		/// The default archived log file name, saved under <see cref="LogManager.LogFolderName"/>.
		/// </summary>
		public const string ArchiveLogFileNameDef = "ArchiveLog.txt";
		/// <summary>
		/// The maximum size of the <see cref="LogManager.CurrentLogFileName"/>.
		/// </summary>
		public const int LogFileSizeMax = 10000000;
		/// <summary>
		/// The format of a Mutex' global name that is system-wide visible and hence synchronizes the archiving of the log (based on global system level <see cref="Mutex"/> object).
		/// </summary>
		public const string GlobalSystemMutexNameTemplate = "Global\\{0}.LogManager";
		/// <summary>
		/// The character used to separate the entries in the <see cref="LogManager.LogMessagesWhitelist"/> and <see cref="LogManager.LogMessagesBlacklist"/> strings.
		/// </summary>
		public const char LogMessagesKeywordsSeparator = ';';
		#endregion Constants
		#region Fields
		private static long LastInstanceId;
		private static string LogFolderName;
		private static string ArchiveLogFileName;
		private static string GlobalSystemMutexName = "Global\\Solrovex.LogManager";
		private static Mutex FileWriteSystemMutex = new Mutex(false, GlobalSystemMutexName);
		private static string[] LogMessagesWhitelistSplit;
		private static string[] LogMessagesBlacklistSplit;
		private Stopwatch Stopwatch;
		private long InstanceId;
		private string MethodName;
		/// <summary>
		/// Set to true to enable debug messages.
		/// </summary>
		public static bool LogDebugMessages = false;
		/// <summary>
		/// Set to true to save available debug messages to a log file.
		/// </summary>
		public static bool SaveDebugMessages = false;
		private static string _LogMessagesWhitelist;
		private static string _LogMessagesBlacklist;
		private static string _CurrentLogFileName;
		#endregion Fields
		#region Events
		/// <summary>
		/// Raised when a Log Record is added to the Log Manager.
		/// </summary>
		public static event LogRecordAddedDelegate Added;
		#endregion Events
		#region Constructors
		/// <summary>
		/// Runs once, before any logging member is used, so every path below depends on the build
		/// info being set; without it the type initializer fails and every later use of LogManager
		/// throws.
		/// </summary>
		static LogManager() {
			if (AssemblyUtils.ApplicationBuildInfo == null) {
				string message = string.Format("You must initialize \"AssemblyUtils.ApplicationBuildInfo\" before calling \"{0}\".", typeof(LogManager).FullName);
				Trace.WriteLine(message, "Solrovex.Libraries");
				throw new CriticalException(message);
			}
			// Static field initializers run before this body, so this assignment happens after the
			// mutex field above has already been created.
			GlobalSystemMutexName = string.Format(GlobalSystemMutexNameTemplate, AssemblyUtils.ApplicationBuildInfo.ProductFullName);
			LogFolderName = AssemblyUtils.GetApplicationDataFolderName(LogsFolderName);
			// Goes through the property setter, so a name without content fails validation here
			// rather than at the first write.
			CurrentLogFileName = FileUtils.MakeFullName(LogFolderName, CurrentLogFileNameDef);
			ArchiveLogFileName = FileUtils.MakeFullName(LogFolderName, ArchiveLogFileNameDef);
			Trace.WriteLine(string.Format("Logging to folder \"{0}\".", LogFolderName), AssemblyUtils.ApplicationBuildInfo.ProductFullName);
		}

		/// <summary>
		/// Initializes a new instance that measures the elapsed time of a method.
		/// </summary>
		/// <param name="methodName">The scope name to group related log records that report method elapsed times together.</param>
		public LogManager(string methodName) {
			// The timer starts at construction, so the elapsed time reported on method end
			// includes the time spent adding the start record.
			Stopwatch = Stopwatch.StartNew();
			// Interlocked keeps ids unique across threads; the first instance gets 1 and ids only
			// grow.
			InstanceId = CreateInstanceId();
			MethodName = methodName;
		}
		#endregion Constructors
		#region Properties
		/// <summary>
		/// The string containing the list of keywords separated by <see cref="LogManager.LogMessagesKeywordsSeparator"/>
		/// that a message to be added to the log must have to be recorded to the log.
		/// <para>The whitelist is reset when this property is set to null.</para>
		/// </summary>
		public static string LogMessagesWhitelist {
			get { return _LogMessagesWhitelist; }
			set {
				_LogMessagesWhitelist = value;
				// Null or empty turns filtering off; otherwise each entry between separators
				// becomes a keyword, so "a;;b" also yields an empty entry.
				LogMessagesWhitelistSplit = TextUtils.HasContent(value) ? value.Split(LogMessagesKeywordsSeparator) : null;
			}
		}

		/// <summary>
		/// The string containing the list of keywords separated by <see cref="LogManager.LogMessagesKeywordsSeparator"/>
		/// of which a message to be added to the log must contain none to be recorded to the log.
		/// <para>The blacklist is reset when this property is set to null.</para>
		/// </summary>
		public static string LogMessagesBlacklist {
			get { return _LogMessagesBlacklist; }
			set {
				_LogMessagesBlacklist = value;
				// Same splitting rule as the whitelist; null or empty means nothing is excluded.
				LogMessagesBlacklistSplit = TextUtils.HasContent(value) ? value.Split(LogMessagesKeywordsSeparator) : null;
			}
		}

		/// <summary>
		/// The full file name where the log is currently being saved.
		/// </summary>
		public static string CurrentLogFileName {
			get { return _CurrentLogFileName; }
			protected set {
				// Throws before assignment, so the previous file name stays in place when
				// validation fails.
				ValidationUtils.TextHasContent(value, nameof(CurrentLogFileName));
				_CurrentLogFileName = value;
			}
		}
		#endregion Properties
		#region Functions
		private static long CreateInstanceId() {
			// Returns the incremented value, so ids start at 1.
			return Interlocked.Increment(ref LastInstanceId);
		}
		private static string GetMethodFullName(MethodBase methodInfo) {
			// Gives "Namespace.Type.Method"; the declaring type is read without a null check.
			return string.Format("{0}.{1}", methodInfo.DeclaringType.FullName, methodInfo.Name);
		}
		private static void ArchiveLog() {
			// The file is archived only once it is above 10,000,000 bytes, so a file of exactly
			// that size keeps growing.
			if (File.Exists(CurrentLogFileName) && FileUtils.GetFileSize(CurrentLogFileName, false) > LogFileSizeMax) {
				// Only one archive generation is kept: the previous archive is deleted before the
				// current log takes its name.
				if (File.Exists(ArchiveLogFileName))
					File.Delete(ArchiveLogFileName);
				File.Move(CurrentLogFileName, ArchiveLogFileName);
			}
		}
		private static void WriteToFile(string message) {
			// The folder is created outside the mutex, so concurrent processes may both attempt
			// it.
			FileUtils.CreateFolder(LogFolderName);
			// A wait of -1 blocks without timeout; archiving and appending happen under the same
			// lock so one process cannot move the file while another appends to it.
			if (FileWriteSystemMutex.WaitOne(-1))
				try {
					ArchiveLog();
					// Each message ends with a bare "\n", not the platform line break.
					File.AppendAllText(CurrentLogFileName, message + "\n");
				} finally {
					// Released in finally so a failed archive or append does not leave the mutex
					// held.
					FileWriteSystemMutex.ReleaseMutex();
				}
		}
		/// <summary>
		/// Adds a record to the log.  Debug records are only added if <see cref="LogDebugMessages"/> is set.
		/// </summary>
		/// <returns><c>true</c> if the record was added to the log, <c>false</c> otherwise.</returns>
		public static bool Add(LogRecord logRecord, bool save) {
			// Debug records are dropped entirely unless debug logging is on; a null record counts
			// as not added.
			if (logRecord == null || (logRecord.IsDebug && !LogDebugMessages))
				return false;
			// A record that should not be logged still reports whether it should be shown, and
			// skips the filters and every output below.
			if (!logRecord.ShouldLog())
				return logRecord.ShouldShow();
			try {
				string message = logRecord.GetLogMessage();
				// True only for debug records while debug logging is enabled.
				bool observedDebug = logRecord.IsDebug && LogDebugMessages;
				// A message passes when the whitelist is empty or one keyword matches, and the
				// blacklist is empty or none matches. A filtered-out message still returns true.
				if ((ArrayUtils.NoContent(LogMessagesWhitelistSplit) || TextUtils.FindPatternInText(LogMessagesWhitelistSplit, message) >= 0) && (ArrayUtils.NoContent(LogMessagesBlacklistSplit) || TextUtils.FindPatternInText(LogMessagesBlacklistSplit, message) < 0)) {
					// Non-debug records always reach the trace; debug Info records only when debug
					// logging is on.
					if (save || logRecord.Mode != LogRecordModes.Info || !logRecord.IsDebug || observedDebug)
						Trace.WriteLine(message);
					// Debug records go to the file only when SaveDebugMessages is set; non-debug
					// records are written when saved or not Info.
					if ((!logRecord.IsDebug && (save || logRecord.Mode != LogRecordModes.Info)) || (observedDebug && SaveDebugMessages))
						WriteToFile(message);
					// Listeners never hear about debug Info records, nor about records carrying a
					// critical exception.
					if (!logRecord.IsDebug || logRecord.Mode != LogRecordModes.Info)
						if (Added != null && !logRecord.HasCriticalException())
							Added(logRecord);
				}
				return true;
			} catch (Exception exc) {
				// Abort exceptions are rethrown with their stack trace kept instead of being
				// reported as a logging failure.
				if (ExceptionUtils.IsAbort(exc))
					throw ExceptionUtils.PreserveStackTrace(exc);
				// Failures are traced, not rethrown, so logging never breaks the caller.
				Trace.WriteLine(string.Format("Failed to add record to log:\n{0}", exc), AssemblyUtils.ApplicationBuildInfo.ProductFullName);
				return false;
			}
		}
		/// <summary>
		/// Adds a record to the log file based on the supplied information.
		/// </summary>
		/// <returns><c>true</c> if the record was added to the log, <c>false</c> otherwise.</returns>
		public static bool Add(string message, Exception exception, LogRecordModes logMode = LogRecordModes.Error, bool save = false) {
			// Mode, message and exception are taken as given; both fields go to the end of the
			// record.
			return Add(new LogRecord(-1, false, logMode) {
				Fields = {
					new LogRecordField(null, message, true, LogRecordFieldPriorities.End),
					new LogRecordField(null, exception, true, LogRecordFieldPriorities.End)
				}
			}, save);
		}

		/// <summary>
		/// Adds a record to the log file based on the supplied information.
		/// </summary>
		public static void Add(string message, bool save = false) {
			Add(new LogRecord(-1, false, LogRecordModes.Info) {
				Fields = { new LogRecordField(null, message, true, LogRecordFieldPriorities.End) }
			}, save);
		}

		/// <summary>
		/// Adds an error record to the log file based on the supplied exception.
		/// </summary>
		/// <returns><c>true</c> if the record was added to the log, <c>false</c> otherwise.</returns>
		public static bool Add(Exception exception) {
			// Errors built from an exception are always passed with save set.
			return Add(new LogRecord(-1, false, LogRecordModes.Error) {
				Fields = { new LogRecordField(null, exception, true, LogRecordFieldPriorities.End) }
			}, true);
		}
		/// <summary>
		/// Adds a debug record to the log file if <see cref="LogDebugMessages"/> is set.
		/// </summary>
		public static void DebugAdd(string message, Exception exception, LogRecordModes logMode, bool save) {
			// Checked before the record is built, to avoid its cost when debug logging is off.
			if (!LogDebugMessages)
				return;
			Add(new LogRecord(-1, true, logMode) {
				Fields = {
					new LogRecordField(null, message, true, LogRecordFieldPriorities.End),
					new LogRecordField(null, exception, true, LogRecordFieldPriorities.End)
				}
			}, save);
		}
		/// <summary>
		/// Adds a debug record to the log file if <see cref="LogDebugMessages"/> is set.
		/// </summary>
		public static void DebugAdd(string message, LogRecordFields recordFields = null) {
			if (!LogDebugMessages)
				return;
			var logRecord = new LogRecord(-1, true, LogRecordModes.Info) {
				Fields = { new LogRecordField(null, message, true, LogRecordFieldPriorities.End) }
			};
			if (recordFields != null)
				logRecord.Fields.Add(recordFields);
			// Whether the debug record is saved follows SaveDebugMessages.
			Add(logRecord, SaveDebugMessages);
		}
		/// <summary>
		/// Adds a debug record to the log file if <see cref="LogDebugMessages"/> is set.
		/// </summary>
		/// <param name="message">The message as a format string.</param>
		/// <param name="datas">The data to inject in the <paramref name="message"/>.</param>
		public static void DebugAddFormat(string message, params object[] datas) {
			if (!LogDebugMessages)
				return;
			// Formats only with a non-empty message and at least one argument, so a message with
			// braces and no arguments is kept verbatim.
			var formatedMessage = TextUtils.HasContent(message) && datas != null && datas.Length != 0 ? string.Format(message, datas) : message;
			Add(new LogRecord(-1, true, LogRecordModes.Info) {
				Fields = { new LogRecordField(null, formatedMessage, true, LogRecordFieldPriorities.End) }
			}, SaveDebugMessages);
		}
		/// <summary>
		/// Adds a debug error record to the log file if <see cref="LogDebugMessages"/> is set based on exception.
		/// </summary>
		public static void DebugAdd(Exception exception) {
			if (!LogDebugMessages)
				return;
			Add(new LogRecord(-1, true, LogRecordModes.Error) {
				Fields = { new LogRecordField(null, exception, true, LogRecordFieldPriorities.End) }
			}, true);
		}
		/// <summary>
		/// Adds debug information corresponding to the entry to a method.
		/// </summary>
		/// <returns>A <see cref="LogManager"/> instance with timer initialized (runs always) so the end of method can be traced with <see cref="DebugEndMethod(LogManager, LogRecordFields)"/>.</returns>
		public static LogManager DebugStartMethod(string methodName, LogRecordFields recordFields = null) {
			// Returns null when debug logging is off; DebugEndMethod accepts that null.
			if (!LogDebugMessages)
				return null;
			// Validated only when debug logging is on, so an empty name passes silently otherwise.
			ValidationUtils.TextHasContent(methodName, nameof(methodName));
			var log = new LogManager(methodName);
			// The instance id field lets the start and end records of one call be paired.
			var logRecord = new LogRecord(-1, true, LogRecordModes.Info) {
				Fields = {
					new LogRecordField("LMID", log.InstanceId, false, LogRecordFieldPriorities.Beginning),
					new LogRecordField("Started", methodName, false, LogRecordFieldPriorities.Middle)
				}
			};
			if (recordFields != null)
				logRecord.Fields.Add(recordFields);
			Add(logRecord, SaveDebugMessages);
			return log;
		}
		/// <summary>
		/// Adds debug information corresponding to the entry to a method.
		/// </summary>
		/// <returns>A <see cref="LogManager"/> instance with timer initialized (runs always) so the end of method can be traced with <see cref="DebugEndMethod(LogManager, LogRecordFields)"/>.</returns>
		public static LogManager DebugStartMethod(MethodBase methodInfo, LogRecordFields recordFields = null) {
			if (!LogDebugMessages)
				return null;
			return DebugStartMethod(GetMethodFullName(methodInfo), recordFields);
		}
		/// <summary>
		/// Logs debug message about the end of a method and its execution time.
		/// </summary>
		public static void DebugEndMethod(LogManager log, LogRecordFields recordFields = null) {
			// Also returns when debug logging was switched off between start and end.
			if (!LogDebugMessages || log == null)
				return;
			// Seconds rounded to at most two decimals, e.g. 1.2345 s gives "1.23" and 2.0 s gives
			// "2".
			string elapsedTime = log.GetElapsedTime().TotalSeconds.ToString("0.##");
			var logRecord = new LogRecord(-1, true, LogRecordModes.Info) {
				Fields = {
					new LogRecordField("LMID", log.InstanceId, false, LogRecordFieldPriorities.Beginning),
					new LogRecordField("Ended", log.MethodName, false, LogRecordFieldPriorities.Middle),
					new LogRecordField("Time (seconds)", elapsedTime, false, LogRecordFieldPriorities.Middle)
				}
			};
			if (recordFields != null)
				logRecord.Fields.Add(recordFields);
			Add(logRecord, SaveDebugMessages);
		}
		#endregion Functions
		#region Methods
		/// <summary>
		/// Gets the <see cref="TimeSpan"/> that has elapsed since this instance was initialized.
		/// </summary>
		public TimeSpan GetElapsedTime() {
			return Stopwatch.Elapsed;
		}
		/// <summary>
		/// Gets the number of seconds that have elapsed since this instance was initialized.
		/// </summary>
		public double GetElapsedSeconds() {
			return Stopwatch.Elapsed.TotalSeconds;
		}
		#endregion Methods
	}

}
