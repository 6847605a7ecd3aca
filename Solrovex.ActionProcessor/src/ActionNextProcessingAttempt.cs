using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// An instance of this class represents how to proceed on a retry.
    /// </summary>
    public class ActionNextProcessingAttempt {
        /// <summary>
        /// The backing field for the <see cref="NextTime"/> property.
        /// </summary>
        DateTime _NextTime;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected ActionNextProcessingAttempt() { /* Left empty. */ }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="nextTime">
        /// A <see cref="DateTime"/> value used as a value for the <see cref="NextTime"/> property.
        /// </param>
        public ActionNextProcessingAttempt(DateTime nextTime) {
            // No validation; DateTime.MinValue is used elsewhere to mean right away.
            NextTime = nextTime;
        }

        /// <summary>
        /// A <see cref="DateTime"/> value that represents the time at which the next processing attempt should occur.
        /// </summary>
        public DateTime NextTime {
            get => _NextTime;
            protected set => _NextTime = value;
        }
    }
}
