using System;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Basic library utilities that does not depend on any external library.</summary>
    public static class KernelUtils
    {
        #region Look Methods

        /// <summary>
        /// Returns the deep text encoding object (UTF-8).
        /// </summary>
        /// <returns>Deep text encoding object.</returns>
        public static TextEncoding GetDeepTextEncoding()
        {
            // A new instance is returned on every call, not a shared one.
            var textEncoding = new Utf8();
            return textEncoding;
        } // GetDeepTextEncoding()

        /// <summary>Minimal time instant from the specified time instants.</summary>
        /// <param name="times">Array of time instants.</param>
        /// <returns>The minimal time instant from all the specified time instants.</returns>
        public static DateTime MinTime(params DateTime[] times)
        {
            ValidationUtils.ArrayHasContent(times, "times");

            // Starting at MaxValue means a single MaxValue input is returned unchanged.
            var minTime = DateTime.MaxValue;
            foreach (var time in times)
            {
                if (time < minTime)
                    minTime = time;
            }
            return minTime;
        } // MinTime()

        /// <summary>
        /// Determines whether the content of the specified expirable algorithm has expired according to its 
        /// expiration time in the document header and its lifetime maximum in minutes, relative to the
        /// reference time instant, typically the current time, in UTC.
        /// </summary>
        /// <param name="expirableAlgorithm">Element with a locator and an expiration time in UTC.</param>
        /// <param name="lifetimeMax">Lifetime maximum in minutes.</param>
        /// <param name="throwIfExpired">Whether to throw an exception if the element has expired, otherwise return true.</param>
        /// <returns>True if the element has expired, False otherwise.</returns>
        public static bool HasExpired(this IExpirableAlgorithm expirableAlgorithm, int lifetimeMax = 0, bool throwIfExpired = true)
        {
            ValidationUtils.ObjectHasContent(expirableAlgorithm, "expirableAlgorithm");

            var currentTime = DateTime.UtcNow;
            // Both the header and the document expiry are inclusive, so a time exactly equal to
            // the expiry counts as expired.
            if (currentTime >= expirableAlgorithm.ExpirationTime)
            {
                if (!throwIfExpired)
                    return true;

                var locator = (expirableAlgorithm is ILocatable) ? (expirableAlgorithm as ILocatable).InstanceLocator : null;
                var message = string.Format("The document with the type \"{0}\" and with the locator \"{1}\" has expired at time {2}. The current time is {3}.",
                    expirableAlgorithm.GetType().FullName, locator,
                    expirableAlgorithm.ExpirationTime.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss"),
                    currentTime.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss"));
                throw new HasExpiredException(message);
            }

            if (expirableAlgorithm is IExpirableDocument)
            {
                var expirableDocument = (IExpirableDocument)expirableAlgorithm;
                // This is the span from creation to document expiry. For example, creation at
                // 10:00 with expiry at 12:00 gives 120 minutes, which fails a lifetimeMax of 60.
                var lifetime = (expirableDocument.DocumentExpirationTime - expirableDocument.CreationTime).TotalMinutes;
                // A lifetimeMax of zero or less turns off the lifetime check.
                if (lifetimeMax > 0 && lifetime > lifetimeMax)
                {
                    if (!throwIfExpired)
                        return true;

                    throw new HasExpiredException(string.Format("The document with the type \"{0}\" and identifier \"{1}\" has a maximum allowed lifetime of {2} minutes. The current lifetime is {3} minutes.",
                        expirableDocument.GetType().FullName, expirableDocument.InstanceLocator, lifetimeMax, lifetime));
                }

                if (currentTime >= expirableDocument.DocumentExpirationTime)
                {
                    if (!throwIfExpired)
                        return true;

                    var message = string.Format("The document with the type \"{0}\" and identifier \"{1}\" has expired at time {2}. The current time is {3}.",
                        expirableDocument.GetType().FullName, expirableDocument.InstanceLocator,
                        expirableDocument.DocumentExpirationTime.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss"),
                        currentTime.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss"));
                    throw new HasExpiredException(message);
                }
            } // if

            return false;
        } // HasExpired()

        #endregion

    } // KernelUtils

} // Solrovex.Kernel
