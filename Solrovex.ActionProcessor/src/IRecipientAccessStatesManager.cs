/*
 * Declares access state tracking keyed by recipient UPN fingerprint locators. Callers report a
 * successful resolution, accessibility or an urgent retry, then ask for the next processing
 * attempt.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IRecipientAccessStatesManager : IUnclonable, IUnserializable
	{
		void ResetOnSuccessfulUpnResolution(Locator recipientUpnFingerprint);

		void RecipientIsAccessibleAndProcessing(Locator recipientUpnFingerprint);

		void RetrySendingRequestsAsSoonAsPossible(Locator recipientUpnFingerprint);

		ActionNextProcessingAttempt GetNextProcessingAttempt(ActionClientProgress actionProgress);

		/// <summary>
		/// Unlike the overload that takes a progress object, this one takes the fingerprint and
		/// state directly.
		/// </summary>
		ActionNextProcessingAttempt GetNextProcessingAttempt(
			Locator recipientUpnFingerprint,
			ActionProcessingStates processingState);
	}
}
