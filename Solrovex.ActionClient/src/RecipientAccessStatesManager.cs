/*
 * Tracks a retry schedule for each recipient UPN fingerprint whose action requests must be
 * retried, and answers whether and when a request may be tried next. Every read and write of the
 * shared States dictionary happens under RootLock. Methods that call each other take that lock
 * again, which the reentrant C# lock allows. The update methods first set a new last processing
 * attempt on the progress, then call AddOrUpdate, which creates or advances a record for MustRetry
 * and drops it for any other state, so the schedule queries see that outcome.
 */
using System;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;


namespace Solrovex.ActionClient
{
	public class RecipientAccessStatesManager : IRecipientAccessStatesManager, IUnclonable, IUnserializable
	{
		/// <summary>
		/// Guards States and is held across each lookup and change, so a record cannot be removed
		/// between being found and being updated.
		/// </summary>
		readonly object RootLock = new object ();
		/// <summary>
		/// Supplies the retry schedule algorithm passed to each record's Update and the maximum
		/// number of records kept.
		/// </summary>
		RecipientAccessStatesManagerConfiguration Configuration;
		RecipientAccessStates States = new RecipientAccessStates ();



		protected RecipientAccessStatesManager ()
		{}





		public RecipientAccessStatesManager (RecipientAccessStatesManagerConfiguration configuration)
		{
			ValidationUtils.ObjectHasContent (configuration, nameof (configuration));

			Configuration = configuration;
		}





		/// <summary>
		/// Keeps the recipient's record in step with the progress state. With no record, a
		/// MustRetry progress creates one, added under the RecordsCountMax limit; any other state
		/// adds nothing and returns null. With a record, MustRetry keeps it and any other state
		/// removes it, and the removed record is still returned. The schedule advances only when
		/// updateExisting is true.
		/// </summary>
		RecipientAccessState AddOrUpdate (ActionClientProgress actionProgress, bool updateExisting)
		{
			ValidationUtils.ObjectHasContent (actionProgress, nameof (actionProgress));

			lock (RootLock)
			{
				var recipientUpnFingerprint = actionProgress.RecipientUpnFingerprint;
				var existingRecord = States[recipientUpnFingerprint];

				if (existingRecord == null)
				{
					if (actionProgress.ProcessingState == ActionProcessingStates.MustRetry)
					{
						existingRecord = new RecipientAccessState (recipientUpnFingerprint);

						if (updateExisting)
							existingRecord.Update (Configuration.ActionClientRetryScheduleAlg);

						States.AddOrUpdateWithLimit (existingRecord, Configuration.RecordsCountMax);
					}
				}
				else
				{
					if (actionProgress.ProcessingState == ActionProcessingStates.MustRetry)
					{
						if (updateExisting)
							existingRecord.Update (Configuration.ActionClientRetryScheduleAlg);
					}
					else
					{
						States.RemoveItem (existingRecord);
					}
				}

				return existingRecord;
			}
		}





		public RecipientAccessState Find (Locator recipientUpnFingerprint)
		{
			ValidationUtils.ObjectHasContent (recipientUpnFingerprint, nameof (recipientUpnFingerprint));

			lock (RootLock)
			{
				return States[recipientUpnFingerprint];
			}
		}





		/// <summary>
		/// Leaves the record in place and lets it reset its own state; an unknown recipient is
		/// ignored.
		/// </summary>
		public void ResetOnSuccessfulUpnResolution (Locator recipientUpnFingerprint)
		{
			ValidationUtils.ObjectHasContent (recipientUpnFingerprint, nameof (recipientUpnFingerprint));

			lock (RootLock)
			{
				var recordExists = States[recipientUpnFingerprint];

				if (recordExists != null)
					recordExists.ResetOnSuccessfulUpnResolution ();
			}
		}





		/// <summary>
		/// Removing the record makes ScheduleAllowsProcessing allow MustRetry requests to this
		/// recipient again, and makes GetNextProcessingAttempt return null for them.
		/// </summary>
		public void RecipientIsAccessibleAndProcessing (Locator recipientUpnFingerprint)
		{
			ValidationUtils.ObjectHasContent (recipientUpnFingerprint, nameof (recipientUpnFingerprint));

			lock (RootLock)
			{
				var recordExists = States[recipientUpnFingerprint];

				if (recordExists != null)
					States.RemoveItem (recordExists);
			}
		}





		/// <summary>
		/// Same effect as RecipientIsAccessibleAndProcessing: with the record gone, nothing delays
		/// the next attempt.
		/// </summary>
		public void RetrySendingRequestsAsSoonAsPossible (Locator recipientUpnFingerprint)
		{
			ValidationUtils.ObjectHasContent (recipientUpnFingerprint, nameof (recipientUpnFingerprint));

			lock (RootLock)
			{
				var recordExists = States[recipientUpnFingerprint];

				if (recordExists != null)
					States.RemoveItem (recordExists);
			}
		}





		/// <summary>
		/// Returns null unless the state is MustRetry and a record exists. Otherwise the attempt
		/// time is never in the past: with NextAttemptTime at 10:05, a call at 10:00 gives 10:05
		/// and a call at 10:07 gives 10:07.
		/// </summary>
		public ActionNextProcessingAttempt GetNextProcessingAttempt (Locator recipientUpnFingerprint, ActionProcessingStates processingState)
		{
			ValidationUtils.ObjectHasContent (recipientUpnFingerprint, nameof (recipientUpnFingerprint));

			if (processingState != ActionProcessingStates.MustRetry)
				return null;

			lock (RootLock)
			{
				var accessState = Find (recipientUpnFingerprint);

				if (accessState == null)
					return null;

				var now = DateTime.UtcNow;

				// if the computer clock was reverted, process, to avoid many bugs
				if (now < accessState.LastAttemptTime)
					return new ActionNextProcessingAttempt (now);

				// we must check now too because the NextAttempTime may have elapsed
				return new ActionNextProcessingAttempt (TimeUtils.Max (accessState.NextAttemptTime, now));
			}
		}





		public ActionNextProcessingAttempt GetNextProcessingAttempt (ActionClientProgress actionProgress)
		{
			ValidationUtils.ObjectHasContent (actionProgress, nameof (actionProgress));
			return GetNextProcessingAttempt (actionProgress.RecipientUpnFingerprint, actionProgress.ProcessingState);
		}





		/// <summary>
		/// Unknown may always be processed. MustRetry may be processed when no record exists, when
		/// NextAttemptTime has been reached, or when the clock reads earlier than the last attempt.
		/// The four settled states never may, and any other value throws.
		/// </summary>
		public bool ScheduleAllowsProcessing (ActionClientProgress actionProgress)
		{
			ValidationUtils.ObjectHasContent (actionProgress, nameof (actionProgress));

			lock (RootLock)
			{
				switch (actionProgress.ProcessingState)
				{
					case ActionProcessingStates.Unknown:
						return true;
					case ActionProcessingStates.MustRetry:
						var accessState = Find (actionProgress.RecipientUpnFingerprint);

						if (accessState == null)
							return true;

						var now = DateTime.UtcNow;
						return (now >= accessState.NextAttemptTime) || (now < accessState.LastAttemptTime); // now < accessState.LastAttemptTime => handle computer clock adjustment or revert

					case ActionProcessingStates.Sent:
					case ActionProcessingStates.Processed:
					case ActionProcessingStates.Failed:
					case ActionProcessingStates.Completed:
						return false;

					default:
						throw ValidationUtils.Unhandled (actionProgress.ProcessingState, "actionProgress.ProcessingState");
				}
			}
		}





		/// <summary>
		/// Decides whether the failure ends the request. If the last attempt was in a state other
		/// than Unknown or MustRetry, or the exception contains a fatal cross-service exception,
		/// the attempt becomes Failed and is logged non-verbosely with the request locator;
		/// otherwise it becomes MustRetry. AddOrUpdate then advances the recipient's retry schedule
		/// for MustRetry or drops its record for Failed.
		/// </summary>
		public void UpdateProgressToRetryOrError (ActionClientProgress actionProgress, Exception exception, SecondaryProcessingState secondaryProcessingState)
		{
			ValidationUtils.ObjectHasContent (actionProgress, nameof (actionProgress));
			ValidationUtils.ObjectHasContent (exception, nameof (exception));

			lock (RootLock)
			{
				var lastProcessingAttempt = actionProgress.LastProcessingAttempt;
				var allowsMoreRetries = (lastProcessingAttempt.ProcessingState == ActionProcessingStates.Unknown) || (lastProcessingAttempt.ProcessingState == ActionProcessingStates.MustRetry);
				var fatalCrossServiceException = exception.FindFatalCrossServiceException ();

				if (!allowsMoreRetries || (fatalCrossServiceException != null))
				{
					var presenterMessage = ExceptionUtils.GetPresenterMessage (null, fatalCrossServiceException);
					var message = $"No more retries to process the action request may be made.\n\n{presenterMessage}";
					lastProcessingAttempt = new ActionLastProcessingAttempt (ActionProcessingStates.Failed, message, secondaryProcessingState);
					message = $"No more retries to process the action request with the locator \"{actionProgress.ReferredActionRequestLocator}\" may be made.\n\n{presenterMessage}";
					LogManager.Add (message); // not verbose
				}
				else
				{
					var presenterMessage = ExceptionUtils.GetPresenterMessage (null, exception);
					var message = $"The action client has failed to process the action request. A processing attempt will be made later.\n\n{presenterMessage}";
					lastProcessingAttempt = new ActionLastProcessingAttempt (ActionProcessingStates.MustRetry, message, secondaryProcessingState);
				}

				actionProgress.UpdateLastProcessingAttempt (lastProcessingAttempt);
				AddOrUpdate (actionProgress, true);
			}
		}





		/// <summary>
		/// Makes the same decision as the exception overload, but from an error response. A null
		/// response counts as non-fatal, so if retries are still allowed it yields MustRetry with
		/// no error text.
		/// </summary>
		public void UpdateProgressToRetryOrError (ActionClientProgress actionProgress, ErrorActionResponse errorResponse, SecondaryProcessingState secondaryProcessingState)
		{
			ValidationUtils.ObjectHasContent (actionProgress, nameof (actionProgress));

			lock (RootLock)
			{
				var lastProcessingAttempt = actionProgress.LastProcessingAttempt;
				var allowsMoreRetries = (lastProcessingAttempt.ProcessingState == ActionProcessingStates.Unknown) || (lastProcessingAttempt.ProcessingState == ActionProcessingStates.MustRetry);
				var hasFatalCrossServiceException = (errorResponse != null) && errorResponse.HasFatalCrossServiceException ();
				var errorMessage = errorResponse?.Message;

				if (!allowsMoreRetries || hasFatalCrossServiceException)
				{
					var message = $"No more retries to process the action request may be made.\n\n{errorMessage}";
					lastProcessingAttempt = new ActionLastProcessingAttempt (ActionProcessingStates.Failed, message, secondaryProcessingState);
					message = $"No more retries to process the action request with the locator \"{actionProgress.ReferredActionRequestLocator}\" may be made.\n\n{errorMessage}";
					LogManager.Add (message); // not verbose
				}
				else
				{
					var message = $"The action client has failed to process the action request. A processing attempt will be made later.\n\n{errorMessage}";
					lastProcessingAttempt = new ActionLastProcessingAttempt (ActionProcessingStates.MustRetry, message, secondaryProcessingState);
				}

				actionProgress.UpdateLastProcessingAttempt (lastProcessingAttempt);
				AddOrUpdate (actionProgress, true);
			}
		}





		/// <summary>
		/// On success the attempt becomes Sent or Unknown, as setProcessingStateToSentOnSuccess
		/// chooses, and the recipient record is dropped only when asked, with the retry schedule
		/// otherwise untouched. On failure the error-response overload chooses between MustRetry
		/// and Failed. An error response passed together with success is rejected before the lock
		/// is taken.
		/// </summary>
		public void UpdateProgress (ActionClientProgress actionProgress, bool success, bool resetRecipientAccessStateOnSuccess, ErrorActionResponse errorResponse, bool setProcessingStateToSentOnSuccess, SecondaryProcessingState secondaryProcessingState)
		{
			ValidationUtils.ObjectHasContent (actionProgress, nameof (actionProgress));

			if (success && (errorResponse != null))
			{
				throw new ValidationException ($"When updating the processing state of an action request, \"{nameof (errorResponse)}\" must be null if \"{nameof (success)}\" is true.");
			}

			lock (RootLock)
			{
				if (success)
				{
					var lastProcessingAttempt = new ActionLastProcessingAttempt (setProcessingStateToSentOnSuccess ? ActionProcessingStates.Sent : ActionProcessingStates.Unknown, null, secondaryProcessingState);
					actionProgress.UpdateLastProcessingAttempt (lastProcessingAttempt);

					if (resetRecipientAccessStateOnSuccess)
						RecipientIsAccessibleAndProcessing (actionProgress.RecipientUpnFingerprint);
				}
				else
				{
					UpdateProgressToRetryOrError (actionProgress, errorResponse, secondaryProcessingState);
				}
			}
		}
	}
}
