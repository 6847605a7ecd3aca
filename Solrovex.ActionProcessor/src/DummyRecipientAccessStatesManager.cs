using System;
using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// A dummy accessibility manager.
    /// </summary>
    public class DummyRecipientAccessStatesManager : IRecipientAccessStatesManager, Kernel.Cloning.IUnclonable, IUnserializable
    {
        /// <summary>
        /// Has no effect.
        /// </summary>
        public void ResetOnSuccessfulUpnResolution(Locator recipientUpnFingerprint) { }

        /// <summary>
        /// Has no effect.
        /// </summary>
        public void RecipientIsAccessibleAndProcessing(Locator recipientUpnFingerprint) { }

        /// <summary>
        /// Has no effect.
        /// </summary>
        public void RetrySendingRequestsAsSoonAsPossible(Locator recipientUpnFingerprint) { }

        /// <summary>
        /// Always returns a recommendation for sending request immediately.
        /// </summary>
        public ActionNextProcessingAttempt GetNextProcessingAttempt(ActionClientProgress actionProgress) {
            // DateTime.MinValue is earlier than any real time, so the attempt is always due.
            return new ActionNextProcessingAttempt(DateTime.MinValue);
        }

        /// <summary>
        /// Always returns a recommendation for sending requests immediately.
        /// </summary>
        public ActionNextProcessingAttempt GetNextProcessingAttempt(Locator recipientUpnFingerprint,
            ActionProcessingStates processingState) {
            // Ignores the processing state; every state is treated as due at once.
            return new ActionNextProcessingAttempt(DateTime.MinValue);
        }
    }
}
