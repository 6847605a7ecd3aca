namespace Solrovex.ActionClient
{
    using System;
    using Solrovex.Kernel;

    /// <summary>Details about the latest communications with a given recipient.</summary> 
    public class RecipientAccessState
    {
        private Locator _RecipientUpnFingerprint = null!;
        /// <summary>
        /// All three times start at the moment the instance is created, so a new recipient may be
        /// tried immediately.
        /// </summary>
        private DateTime _CreationTime = DateTime.UtcNow;
        private DateTime _LastAttemptTime = DateTime.UtcNow;
        private DateTime _NextAttemptTime = DateTime.UtcNow; 
        /// <summary>
        /// Zero means no attempt has been made yet.
        /// </summary>
        private int _AttemptIndex = 0;
        private bool _WasResetOnSuccessfulUpnResolution = false;

        /// <summary>Initializes a new instance of the <see cref="RecipientAccessState"/> class.</summary>
        protected RecipientAccessState() { }

        /// <summary>Initializes a new instance of the <see cref="RecipientAccessState"/> class.</summary>
        public RecipientAccessState(Locator recipientUpnFingerprint)
        {
            RecipientUpnFingerprint = recipientUpnFingerprint;
        }

        /// <summary>Gets the <see cref="Locator"/> for the <see cref="CoreDocuments.Upn"/> of the recipient with which the action client is communicating.</summary>
        public Locator RecipientUpnFingerprint
        {
            get => _RecipientUpnFingerprint;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "RecipientUpnFingerprint");
                _RecipientUpnFingerprint = value;
            }
        }

        /// <summary>Gets the time at which this instance was created.</summary>
        public DateTime CreationTime
        {
            get => _CreationTime;
            protected set => _CreationTime = value;
        }

        /// <summary>Gets the last time at which the action client attempted to communicate with a given recipient.</summary>
        public DateTime LastAttemptTime
        {
            get => _LastAttemptTime;
            protected set => _LastAttemptTime = value;
        }

        /// <summary>Gets the next time at which the action client may attempt to communicate with a given recipient.</summary>
        public DateTime NextAttemptTime
        {
            get => _NextAttemptTime;
            protected set => _NextAttemptTime = value;
        }

        /// <summary>Gets the number of times which the action client has attempted to communicate with a given recipient.</summary>
        public int AttemptIndex
        {
            get => _AttemptIndex;
            protected set => _AttemptIndex = value;
        }

        /// <summary>Gets the number of times by which the <see cref="AttemptIndex"/> exceeds 1.</summary>
        public int RetryIndex => checked(AttemptIndex - 1);

        /// <summary>Gets whether the <see cref="AttemptIndex"/> and <see cref="LastAttemptTime"/> of this instance has been reset on successful resolution of the recipient's <see cref="CoreDocuments.Upn"/>.</summary>
        public bool WasResetOnSuccessfulUpnResolution 
        {
            get => _WasResetOnSuccessfulUpnResolution; 
            protected set => _WasResetOnSuccessfulUpnResolution = value; 
        }

        /// <summary>Updates the <see cref="AttemptIndex"/>, and then advances the <see cref="LastAttemptTime"/> and <see cref="NextAttemptTime"/>.</summary>
        public void Update(ActionProcessor.IActionClientRetryScheduleAlg actionClientRetryScheduleAlg)
        {
            // Increments first so the schedule receives RetryIndex 0 on the first attempt. For
            // example, a first Update takes AttemptIndex from 0 to 1 and asks for the delay of
            // retry 0.
            LastAttemptTime = DateTime.UtcNow;
            AttemptIndex = checked(AttemptIndex + 1);
            var timespan = actionClientRetryScheduleAlg.GenerateTimespan(RetryIndex);
            // The schedule's value is read as seconds; NextAttemptTime is that many seconds after
            // this attempt.
            NextAttemptTime = LastAttemptTime.AddSeconds(timespan);
        }

        /// <summary>Resets the <see cref="AttemptIndex"/>, the <see cref="LastAttemptTime"/>, and the <see cref="NextAttemptTime"/>.</summary>
        public void ResetOnSuccessfulUpnResolution()
        {
            // The reset applies at most once per instance, because the flag is never cleared here,
            // so later successful resolutions leave the timing alone.
            if (WasResetOnSuccessfulUpnResolution)
            {
                return;
            }

            LastAttemptTime = DateTime.UtcNow;
            AttemptIndex = 0;
            WasResetOnSuccessfulUpnResolution = true;
            // Allows the next attempt immediately after the reset.
            NextAttemptTime = LastAttemptTime;
        }
    }
}
