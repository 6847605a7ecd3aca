/*
 * Holds the observable list of log records and the record currently selected in it. Records are
 * appended through AddLogRecord, which ApplicationModel calls on the UI thread. The list's
 * CollectionChanged event refreshes HasLogRecords, and changing the selection refreshes
 * HasCurrentLogRecord; both flags are marked to update the main window command manager.
 */
using System;
using System.Windows;
using System.Collections.Specialized;
using System.ComponentModel;
using Solrovex.ApplicationDocuments;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Crypto;
using Solrovex.CoreDocuments;
using Solrovex.PeerDocuments;
using Solrovex.StarkDocuments;
using Solrovex.ImDocuments;
using Solrovex.Serialization;
using Solrovex.Cloning;
using Solrovex.Storehouse;
using Solrovex.ActionProcessor;
using Solrovex.Pnrp;
using Solrovex.ImBackend.Properties;
using Solrovex.Networking;
using Solrovex.ActionService;
using Solrovex.ActionClient;
using Solrovex.DatabaseStorehouse;
using Solrovex.BuildInfo;

#nullable enable

namespace Solrovex.ImBackend
{
    public class LogRecordsModel : BaseModel
    {
        //
        //  Fields.
        //

        private LogRecord? _CurrentLogRecord = null;
        private LogRecords _LogRecords = new LogRecords();

        //
        //  Constructors.
        //

        protected LogRecordsModel()
        {
        }

        public LogRecordsModel(ApplicationModel applicationModel)
            : base(applicationModel)
        {
            // The handler raises HasLogRecords whenever the initial collection gains, loses or
            // clears records.
            LogRecords.CollectionChanged += LogRecords_CollectionChanged;
        }

        //
        //  Properties.
        //

        public LogRecords LogRecords
        {
            get => _LogRecords;
            protected set
            {
                _LogRecords = value;
                OnPropertyChanged(nameof(LogRecords));
                // Replacing the list clears the selection, since the previously selected record
                // belongs to the old list.
                CurrentLogRecord = null;
            }
        }

        [ReadOnly(true)]
        [PropertyChanged(UpdateMainWindowCommandManager = true)]
        public bool HasLogRecords
            => (LogRecords is not null) && LogRecords.Count > 0;

        [ReadOnly(true)]
        [PropertyChanged(nameof(HasCurrentLogRecord))]
        public LogRecord? CurrentLogRecord
        {
            get => _CurrentLogRecord;
            // Raises HasCurrentLogRecord together with the selection itself, so both update from
            // one assignment.
            set
            {
                _CurrentLogRecord = value;
                OnPropertyChanged(nameof(CurrentLogRecord));
                OnPropertyChanged(nameof(HasCurrentLogRecord));
            }
        }

        [ReadOnly(true)]
        [PropertyChanged(UpdateMainWindowCommandManager = true)]
        public bool HasCurrentLogRecord
            => CurrentLogRecord is not null;

        //
        //  Methods.
        //

        private void LogRecords_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasLogRecords));
        }

        /// <summary>
        /// Null records are ignored rather than added.
        /// </summary>
        public void AddLogRecord(LogRecord? logRecord)
        {
            // add the new log:
            if (logRecord is null)
                return;
            LogRecords.Add(logRecord);
        }

        public void ViewLogRecordInWindow()
        {
            LogRecord? logRecord = ApplicationModel.LogRecordsModel.CurrentLogRecord;
            if (logRecord is null)
                return;
            // Shows the list summary, a blank line and then the full log message in a dialog;
            // nothing happens when no record is selected.
            string logRecordMessage = string.Format("{0}\n\n{1}", logRecord.GetMessageForLogList(), logRecord.GetLogMessage());
            EditMultiLineNoteWindow window = new("Log Message", null, logRecordMessage, true);
            ControlsUtils.ShowDialog(window);
        }

        public void ClearLogRecords()
        {
            LogRecords.Clear();
            // Forces a full garbage collection right after clearing, so memory held by the removed
            // records is reclaimed at once rather than at the next automatic collection.
            GC.Collect();
        }
    }
}
