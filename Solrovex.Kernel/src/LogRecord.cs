using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Provides information for a log entry.</summary>
    public class LogRecord
    {
        public const string ScalarFieldsSeparator      = " | ";
        public const string ScalarFieldNameValueSeparator = ": ";
        public const string ExceptionFieldNameValueSeparator = ":\n";

        /// <summary>String template for the prefix of a message in the log file.</summary>
        public const string MessagePrefixTemplate = "{0} | Time {1} | THID {2} | Mode {3}";

        /// <summary>General description of time format.</summary>
        public const string TimeFormat = @"yyyy'-'MM'-'dd HH':'mm':'ss.fff";

        // The private attributes used in this class are declared here:
        private int              _ThreadId;
        private bool             _IsDebug;
        private DateTime         _CreationTime = DateTime.UtcNow;
        private LogRecordModes   _Mode = LogRecordModes.Info;
        private LogRecordFields  _Fields = new LogRecordFields();

        /// <summary>Default constructor.</summary>
        protected LogRecord()
        { }

        /// <summary>
        /// Constructs a new record.
        /// </summary>
        /// <param name="threadId">Thread identifier.</param>
        /// <param name="isDebug">Whether this is a debugging record.</param>
        /// <param name="mode">Log record mode.</param>
        public LogRecord(int threadId, bool isDebug, LogRecordModes mode)
        {
            // Any negative threadId means the current thread's id is recorded.
            this.ThreadId  = (threadId >= 0 ? threadId : Thread.CurrentThread.ManagedThreadId);
            this.IsDebug  = isDebug;
            this.Mode = mode;
        } // LogRecord()

        /// <summary>The time the record was created.</summary>
        public DateTime CreationTime
        {
            get { return _CreationTime; }
            protected set { _CreationTime = value; }
        }

        /// <summary>Thread identifier.</summary>
        public int ThreadId
        {
            get { return _ThreadId; }
            protected set { _ThreadId = value; }
        }

        /// <summary>Indicates whether 'Debug' mode is on.</summary>
        public bool IsDebug
        {
            get { return _IsDebug; }
            protected set { _IsDebug = value; }
        }

        /// <summary>Mode for this record entry.</summary>
        public LogRecordModes Mode
        {
            get { return _Mode; }
            protected set { _Mode = value; }
        }

        /// <summary>Message fields consisting of exceptions and strings.</summary>
        public LogRecordFields Fields
        {
            get { return _Fields; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "Fields");
                _Fields = value;
            }
        }

        /// <summary>The record content to show to the user in the log list.</summary>
        public string MessageForLogList { get { return this.GetMessageForLogList(); } }

        private static void AddFieldText(StringBuilder sb, LogRecordField field, bool showToUser)
        {
            if (sb == null || field == null)
                return;

            var valueObject = field.Value;
            if (valueObject == null)
                return;

            var exception = (valueObject as Exception);
            var isException = (exception != null);
            var valueString = (!isException ? valueObject.ToString() :
                (showToUser ? ExceptionUtils.GetPresenterMessage(null, exception, false) : LogRecord.GetInnerExceptions(exception, null)));
            // Values containing a newline are laid out like exceptions, starting on a new block
            // and using the ":\n" name separator.
            isException |= (valueString != null && valueString.IndexOf('\n') >= 0);
            if (isException)
                TextUtils.AddWithLineBreaks(sb, 2);
            else if (sb.Length > 0)
                sb.Append(ScalarFieldsSeparator);

            if (TextUtils.HasContent(field.Name))
            {
                sb.Append(field.Name);
                sb.Append(isException ? ExceptionFieldNameValueSeparator : ScalarFieldNameValueSeparator);
            }
            sb.Append(valueString);
        } // AddFieldText()

        /// <summary>Constructs a textual imbrication of all exceptions.</summary>
        /// <param name="exception">Exception to serialize.</param>
        /// <param name="indent">Fill character to indent each line of exception data.</param>
        /// <returns>The imbricated exception data.</returns>
        public static string GetInnerExceptions(Exception exception, string indent)
        {
            if (exception == null)
                return null;

            var sExceptions = "";
            var iteratedException = exception;
            var imbrication = 0;
            // Each line starts with a newline followed by the indent; a null indent adds nothing
            // after the newline.
            var indent2 = "\n" + indent;
            while (iteratedException != null)
            {
                var iteratedExceptionType = iteratedException.GetType();
                sExceptions += indent2 +
                               "<Exception Imbrication=" + imbrication.ToString() +  ">" + indent2 +
                               "\t<Type>" + iteratedExceptionType.FullName + "</Type>" + indent2 +
                               "\t<Message>" + iteratedException.Message + "</Message>" +
                               ((iteratedException is BaseException) ? indent2 + "\t<Details>" + ExceptionUtils.GetDetails(iteratedException) + "</Details>" : "") +
                               ((iteratedException is ValidationException) ? indent2 + "\t<ErrorContext>" + ((ValidationException)iteratedException).ErrorContext + "</ErrorContext>" : "") +
                               indent2 + "\t<StackTrace>" + indent2 + "\t\t" + 
                                   (iteratedException.StackTrace != null ? iteratedException.StackTrace.Replace("\n", indent2 + "\t\t") : "") + 
                                   indent2 + "\t</StackTrace>" + indent2 +
                               "</Exception>";

                iteratedException = iteratedException.InnerException;
                // The imbrication counts the depth of the inner-exception chain, starting at 0 for
                // the outer exception.
                imbrication++;
            } // while

            return sExceptions;
        } // GetInnerExceptions()

        /// <summary>
        /// Adds the message prefix to the message string. 
        /// This is called by GetLogMessage().
        /// </summary>
        /// <param name="sb">String with the message.</param>
        private void AddMessagePrefix(StringBuilder sb)
        {
            if (sb == null)
                return;

            sb.AppendFormat(MessagePrefixTemplate, AssemblyUtils.ApplicationBuildInfo.ProductFullName, this.CreationTime.ToLocalTime().ToString(TimeFormat), this.ThreadId, this.Mode);
        } // AddMessagePrefix()

        /// <summary>Determines whether any of its record fields is a critical exception.</summary>
        /// <returns>True if the log record is considered critical, False otherwise.</returns>
        public bool HasCriticalException()
        {
            foreach (var logRecordField in this.Fields)
            {
                var field = (LogRecordField)logRecordField;
                if (ExceptionUtils.IsCritical(field.Value as Exception))
                    return true;
            }
            return false;
        } // HasCriticalException()

        /// <summary>Determines whether this record should be added in the log file.</summary>
        /// <returns>True if this entry should be added in the log file, False otherwise.</returns>
        public bool ShouldLog()
        {
            foreach (LogRecordField field in this.Fields)
            {
                if (field.Value == null)
                    continue;

                var exception = field.Value as Exception;
                // Any non-exception value with content makes the record loggable, while an
                // exception is logged only if ExceptionUtils allows it. Null values are ignored.
                if (exception == null || ExceptionUtils.ShouldLog(exception))
                    return true;
            }
            return false;
        } // ShouldLog()

        /// <summary>Determines whether this record should be shown to the user.</summary>
        /// <returns>True if the exception should be shown to the user, False otherwise.</returns>
        public bool ShouldShow()
        {
            foreach (var logRecordField in this.Fields)
            {
                var field = (LogRecordField)logRecordField;
                if (ExceptionUtils.ShouldShow(field.Value as Exception))
                    return true;
            }
            return false;
        } // ShouldShow()

        /// <summary>Gets the message for the log.</summary>
        /// <returns>String to place in the log.</returns>
        public string GetLogMessage()
        {
            var sb = new StringBuilder();
            // The prefix is followed directly by the fields. The first scalar field is joined with
            // " | " because the builder is no longer empty at that point.
            this.AddMessagePrefix(sb);

            // Rank 0 fields:
            foreach (LogRecordField field in this.Fields)
            {
                // Fields are written in three passes by priority. Inside each priority, they keep
                // their insertion order.
                if (field.Priority == LogRecordFieldPriorities.Beginning)
                    LogRecord.AddFieldText(sb, field, false);
            }

            // Rank 1 fields:
            foreach (LogRecordField field in this.Fields)
            {
                if (field.Priority == LogRecordFieldPriorities.Middle)
                    LogRecord.AddFieldText(sb, field, false);
            }

            // Rank 2 fields:
            foreach (LogRecordField field in this.Fields)
            {
                if (field.Priority == LogRecordFieldPriorities.End)
                    LogRecord.AddFieldText(sb, field, false);
            }

            // Return the composited information:
            return sb.ToString();
        } // GetLogMessage()

        /// <summary>Gets the message for the log list.</summary>
        /// <returns>String to show in the log list.</returns>
        public string GetMessageForLogList()
        {
            var sb = new StringBuilder();

            // Rank 0 fields:
            foreach (LogRecordField field in this.Fields)
            {
                if (field.Priority == LogRecordFieldPriorities.Beginning && field.ShowToUser)
                    LogRecord.AddFieldText(sb, field, true);
            }

            // Rank 1 fields:
            foreach (LogRecordField field in this.Fields)
            {
                if (field.Priority == LogRecordFieldPriorities.Middle && field.ShowToUser)
                    LogRecord.AddFieldText(sb, field, true);
            }

            // Rank 2 fields:
            foreach (LogRecordField field in this.Fields)
            {
                if (field.Priority == LogRecordFieldPriorities.End && field.ShowToUser)
                    LogRecord.AddFieldText(sb, field, true);
            }

            // Return the composited information:
            if (sb.Length <= 0)
                sb.Append("Error");

            return sb.ToString();
        } // GetMessageForLogList()

    } // LogRecord

} // Kernel
