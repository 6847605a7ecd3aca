/*
 * Reads Stopwatch timestamps as ticks and converts between ticks and seconds. The static
 * constructor refuses a low-resolution timer, so the first use of the class then fails with a
 * TypeInitializationException.
 */
using System;
using System.Diagnostics;

namespace Solrovex.Kernel
{
    public static class HighResolutionTimer
    {
        public const int FrequencyMin = 500000;

        static HighResolutionTimer()
        {
            if (!Stopwatch.IsHighResolution  ||  Frequency < FrequencyMin)
            {
                throw new ValidationException(String.Format("The system's high resolution timer is unusable. It's frequency is {0} Hz.", Frequency));
            }
        }

        public static long Frequency
        {
            get
            {
                return Stopwatch.Frequency;
            }
        }

        public static long SecondsToTicks(double seconds)
        {
            // At 10,000,000 Hz, 0.5 seconds gives 5,000,000 ticks; the cast drops any fraction.
            return (long)(seconds * Frequency);
        }

        public static double TicksToSeconds(long ticks)
        {
            return (double)ticks / Frequency;
        }

        public static long GetTicks()
        {
            return Stopwatch.GetTimestamp();
        }
    }
}
