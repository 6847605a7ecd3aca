/*
 * Reports the state of a long-running operation to a callback while limiting how often the
 * callback runs. One chronometer times the whole operation for ElapsedTime; a second decides when
 * Progress may report again and restarts at each report. Callers invoke Start, then Progress
 * repeatedly, then Stop. Those three and Clear each pass this object to the callback so it can
 * read the current fields. Abort is cooperative: IsAbort may be set from any thread, and it is
 * acted on only inside a report made by Progress.
 */
using System;

namespace Solrovex.Kernel
{
    public class LongOperationProgress
    {
        /// <summary>
        /// Bounds and default, in seconds, for UpdateTimespan, the minimum gap between unforced
        /// reports.
        /// </summary>
        public const double UpdateTimespanMin = 0.1;
        public const double UpdateTimespanMax = 2;
        public const double UpdateTimespanDef = 0.3;

        private LongOperationProgressDelegate Progressing;

        /// <summary>
        /// Guards only _IsAbort; the other fields are read and written without locking.
        /// </summary>
        private readonly object IsAbortLock = new object();
        private bool _IsAbort;
        private object _Context;
        private string _PersistentMessage;
        private double _LastProgress;
        private string _LastMessage;
        private double _UpdateTimespan = UpdateTimespanDef;

        /// <summary>
        /// ElapsedTime and ElapsedTimeSpan throw ValidationException until Start has run, because
        /// an unstarted chronometer refuses reads.
        /// </summary>
        private Chronometer ElapsedTimeChrono = new Chronometer();
        private Chronometer ShouldProgressChrono = new Chronometer();

        public LongOperationProgress(LongOperationProgressDelegate progressing)
        {
            Progressing = progressing;
        }

        public double ElapsedTime
        {
            get
            {
                return ElapsedTimeChrono.Seconds;
            }
        }

        public TimeSpan ElapsedTimeSpan
        {
            get
            {
                return ElapsedTimeChrono.TimeSpan;
            }
        }

        public bool IsAbort
        {
            get
            {
                lock (IsAbortLock)
                {
                    return _IsAbort;
                }
            }
            set
            {
                lock (IsAbortLock)
                {
                    _IsAbort = value;
                }
            }
        }

        public double UpdateTimespan
        {
            get
            {
                return _UpdateTimespan;
            }
            set
            {
                ValidationUtils.Real(value, UpdateTimespanMin, UpdateTimespanMax, nameof(UpdateTimespan));
                _UpdateTimespan = value;
            }
        }

        public object Context
        {
            get
            {
                return _Context;
            }
            set
            {
                _Context = value;
            }
        }

        public string PersistentMessage
        {
            get
            {
                return _PersistentMessage;
            }
            set
            {
                _PersistentMessage = value;
            }
        }

        public double LastProgress
        {
            get
            {
                return _LastProgress;
            }
            set
            {
                _LastProgress = value;
            }
        }

        public string LastMessage
        {
            get
            {
                return _LastMessage;
            }
            set
            {
                _LastMessage = value;
            }
        }

        /// <summary>
        /// Resets the fields but not the chronometers' started flag, so after an earlier Start the
        /// elapsed time reads as zero rather than throwing.
        /// </summary>
        public void Clear()
        {
            ElapsedTimeChrono.Clear();
            ShouldProgressChrono.Clear();
            IsAbort = false;
            Context = null;
            PersistentMessage = null;
            LastProgress = 0;
            LastMessage = null;
            Progressing?.Invoke(this);
        }

        public void Start(object context, string persistentMessage, string message = null)
        {
            ElapsedTimeChrono.Start();
            ShouldProgressChrono.Start();
            IsAbort = false;
            Context = context;
            PersistentMessage = persistentMessage;
            LastProgress = 0;
            LastMessage = message;
            Progressing?.Invoke(this);
        }

        public void Start(string message = null)
        {
            ElapsedTimeChrono.Start();
            ShouldProgressChrono.Start();
            IsAbort = false;
            Context = null;
            PersistentMessage = null;
            LastProgress = 0;
            LastMessage = message;
            Progressing?.Invoke(this);
        }

        /// <summary>
        /// Unless force is set, the call returns without reporting when less than UpdateTimespan
        /// has passed since the last report, and the dropped progress and message are not kept.
        /// Example: with the default 0.3 s and calls every 0.05 s, about one call in six reaches
        /// the callback. The abort check follows the callback, so a callback that sets IsAbort
        /// stops the operation at once, while an abort set elsewhere waits for the next report.
        /// </summary>
        public void Progress(double progress = 0, string message = null, bool force = false)
        {
            // force short-circuits before the chronometer is touched. A forced report therefore
            // neither restarts the throttle interval nor needs Start to have run. An unforced call
            // before Start throws from the chronometer.
            if (!force && !ShouldProgressChrono.PassedSeconds(UpdateTimespan))
            {
                return;
            }
            LastProgress = progress;
            LastMessage = message;
            Progressing?.Invoke(this);
            if (IsAbort)
            {
                throw new AbortLongOperationException();
            }
        }

        public void Stop(string message = null)
        {
            ElapsedTimeChrono.Stop();
            ShouldProgressChrono.Stop();
            // Clears any abort requested after the last report, so a later run does not see it.
            IsAbort = false;
            LastMessage = message;
            Progressing?.Invoke(this);
        }
    }
}
