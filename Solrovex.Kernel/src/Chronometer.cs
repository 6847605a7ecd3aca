/*
 * Measures wall-clock time that can be stopped and resumed. It keeps a total for finished run
 * segments plus the UTC start of the current segment. Update folds the running segment into the
 * total and moves the start to now, and every elapsed-time read goes through Update. Start must be
 * called first: reading the total or the start time, stopping or resuming throws
 * ValidationException until then. The Passed methods turn it into a repeating interval timer by
 * restarting from zero once the interval is reached.
 */
using System;

namespace Solrovex.Kernel
{
    public class Chronometer
    {
        private bool _WasStarted = false;
        private bool _IsRunning = false;
        private TimeSpan _AccumulatedTime = TimeSpan.Zero;
        private DateTime _StartTime = DateTime.MinValue;

        public Chronometer()
        {

        }

        public Chronometer(TimeSpan accumulatedTime)
        {
            AccumulatedTime = accumulatedTime;
        }

        public bool WasStarted
        {
            get
            {
                return _WasStarted;
            }
            protected set
            {
                _WasStarted = value;
            }
        }

        public bool IsRunning
        {
            get
            {
                return _IsRunning;
            }
            protected set
            {
                _IsRunning = value;
            }
        }

        public bool IsStopped
        {
            get
            {
                return !IsRunning;
            }
        }

        /// <summary>
        /// The getter checks WasStarted but the protected setter does not, so the constructor and
        /// Clear can assign it before any start.
        /// </summary>
        public TimeSpan AccumulatedTime
        {
            get
            {
                CheckWasStarted();
                return _AccumulatedTime;
            }
            protected set
            {
                _AccumulatedTime = value;
            }
        }

        public DateTime StartTime
        {
            get
            {
                CheckWasStarted();
                return _StartTime;
            }
            protected set
            {
                _StartTime = value;
            }
        }

        public double Milliseconds
        {
            get
            {
                Update();
                return AccumulatedTime.TotalMilliseconds;
            }
        }

        public double Seconds
        {
            get
            {
                Update();
                return AccumulatedTime.TotalSeconds;
            }
        }

        public TimeSpan TimeSpan
        {
            get
            {
                Update();
                return AccumulatedTime;
            }
        }

        private void CheckWasStarted()
        {
            if (!WasStarted)
            {
                throw new ValidationException("The chronometer was never started.");
            }
        }

        /// <summary>
        /// Moving StartTime forward after adding the interval keeps repeated reads from counting
        /// the same time twice. A stopped chronometer is left unchanged.
        /// </summary>
        private void Update()
        {
            CheckWasStarted();
            if (IsRunning)
            {
                var currentTime = DateTime.UtcNow;
                AccumulatedTime += currentTime - StartTime;
                StartTime = currentTime;
            }
        }

        /// <summary>
        /// Leaves WasStarted set, so once the chronometer has been started, a cleared one reads
        /// zero instead of throwing.
        /// </summary>
        public void Clear()
        {
            AccumulatedTime = TimeSpan.Zero;
            IsRunning = false;
            StartTime = DateTime.MinValue;
        }

        public void Start(TimeSpan accumulatedTime)
        {
            AccumulatedTime = accumulatedTime;
            IsRunning = true;
            StartTime = DateTime.UtcNow;
            WasStarted = true;
        }

        public void Start()
        {
            Start(TimeSpan.Zero);
        }

        public void Stop()
        {
            CheckWasStarted();
            Update();
            IsRunning = false;
        }

        /// <summary>
        /// Setting StartTime to now keeps the stopped period out of the total. Called while
        /// running, it drops the time since the last update.
        /// </summary>
        public void Resume()
        {
            CheckWasStarted();
            IsRunning = true;
            StartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// When the total reaches the limit, it restarts from zero and returns true, so each true
        /// marks one elapsed interval. Example: with a 300 ms limit, a call at 350 ms returns true
        /// and resets, and a call 100 ms later returns false. A stopped chronometer that passes is
        /// running again afterwards.
        /// </summary>
        public bool PassedMilli(int milliseconds)
        {
            CheckWasStarted();
            var passed = Milliseconds >= milliseconds;
            if (passed)
            {
                Start();
            }
            return passed;
        }

        public bool PassedSeconds(double seconds)
        {
            CheckWasStarted();
            var passed = Seconds >= seconds;
            if (passed)
            {
                Start();
            }
            return passed;
        }

        public bool PassedMinutes(double minutes)
        {
            return PassedSeconds(TimeUtils.MinutesToSeconds(minutes));
        }

        public bool PassedHours(double hours)
        {
            return PassedSeconds(TimeUtils.HoursToSeconds(hours));
        }
    }
}
