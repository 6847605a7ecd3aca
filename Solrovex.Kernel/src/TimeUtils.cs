using System;
using System.Threading;

namespace Solrovex.Kernel;

/// <summary>
/// Operations on time.
/// </summary>
public static class TimeUtils
{
   public static int SecondsToMilli(double seconds) => checked((int)(seconds * 1000.0));

   public static double MinutesToSeconds(double minutes) => minutes * 60.0;

   public static double HoursToSeconds(double hours) => hours * 3600.0;

   public static void SleepMilliseconds(int milliseconds)
   {
      if (milliseconds > 0)
         Thread.Sleep(milliseconds);
      }

   /// <summary>
   /// Put the current thread to sleep for some time.
   /// </summary>
   /// <param name="seconds">
   /// The number of seconds to sleep for.
   /// </param>
   /// <param name="checkAbort">
   /// The function used for checking whether to abort the current thread that is about to sleep.
   /// </param>
   public static void SleepSeconds(double seconds, Func<bool> checkAbort)
   {
      if (seconds <= 0.0)
         return;

      // The whole seconds are slept one at a time, so checkAbort is polled about once per second.
      // The checked cast throws if the value is above Int32.MaxValue.
      int remainingSeconds = checked((int)seconds);
      for (int i = 0; i < remainingSeconds; i++) {
         TimeUtils.SleepMilliseconds(1000);

         if (checkAbort != null && checkAbort())
            return;
         }

      // Last seconds precision
      TimeUtils.SleepMilliseconds(TimeUtils.SecondsToMilli(seconds - remainingSeconds));
   }

   /// <summary>
   /// Find the time that is higher than the other.
   /// </summary>
   public static DateTime Max(DateTime time1, DateTime time2)
   {
      return time1 >= time2 ? time1 : time2;
      }
   }
