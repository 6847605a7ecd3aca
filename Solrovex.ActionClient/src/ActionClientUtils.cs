using System;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Storehouse;


namespace Solrovex.ActionClient
{
	public static class ActionClientUtils
	{
		/// <summary>
		/// Stores or deletes a request's progress depending on its processing state, inside the
		/// caller's transaction; the caller commits.
		/// </summary>
		public static void AfterUpdateProcessingState (ActionClientProgress progress, ErrorActionResponse errorResponse,
			Upn remoteUpn, IStorehouseTransaction transaction)
		{
			ValidationUtils.ObjectHasContent (progress, nameof (progress));
			ValidationUtils.ObjectHasContent (transaction, nameof (transaction));
			var initialLock = progress.StorehouseLock;

			try
			{
				// The lock is raised only for this update and restored in finally, even when
				// storage throws.
				progress.SetLock (SheafLocks.PreventRemoval);

				// the progress is preserved if the progress is permanent, or the state is still unknown, or the requests need more processing attempts
				// we also preserve the progress if an error happened (in such a case, the processing state has been reverted to Unknown, in order to retry sending the request later)
				if (progress.ProgressIsPermanent || (progress.ProcessingState == ActionProcessingStates.Unknown) || (progress.ProcessingState == ActionProcessingStates.MustRetry))
					transaction.UpdateSheaf (progress, StorehouseRealms.ActionProgresses);
				else
					transaction.DeleteSheaf (progress.InstanceLocator, StorehouseRealms.ActionProgresses);

				// verbose log a success without a processing state because the method can have succeeded because the response was received (but not processed yet)
				var recordMode = (errorResponse == null) && (progress.ProcessingState != ActionProcessingStates.Failed) ? LogRecordModes.Verbose : LogRecordModes.None;
				var isError = (errorResponse != null) || (progress.ProcessingState == ActionProcessingStates.Failed);
				LogManager.DebugAdd (string.Format (
						"The progress of the action request with the type \"{0}\" and the locator \"{1}\", which was sent to the service with the UPN \"{2}\", has the \"{3}\" processing state.",
						progress.ReferredActionRequestTypeName, progress.ReferredActionRequestLocator, remoteUpn, progress.ProcessingState),
					null, recordMode, isError);

				// Any state other than Unknown or MustRetry is final, so the request itself is
				// removed along with its progress.
				if ((progress.ProcessingState != ActionProcessingStates.Unknown) && (progress.ProcessingState != ActionProcessingStates.MustRetry))
				{
					// if no more processing retries are allowed, delete the entire request to free space
					transaction.DeleteSheaf (progress.ReferredActionRequestLocator, StorehouseRealms.ActionRequestsToSend);
					LogManager.DebugAdd (string.Format (
							"The action request with the type \"{0}\" and the locator \"{1}\", which was sent to the service with the UPN \"{2}\", has been deleted because no more processing attempts may be made. The processing state is \"{3}\".",
							progress.ReferredActionRequestTypeName, progress.ReferredActionRequestLocator, remoteUpn,
							progress.ProcessingState),
						null, recordMode, isError);
				}
			}
			finally
			{
				progress.SetLock (initialLock);
			}
		}
		
		
		
		
		/// <summary>
		/// Same as the overload above, but in its own transaction: committed on success, rolled
		/// back and rethrown on any failure.
		/// </summary>
		public static void AfterUpdateProcessingState (ActionClientProgress progress, ErrorActionResponse errorResponse,
			Upn remoteUpn, IStorehouseProvider storehouseProvider)
		{
			ValidationUtils.ObjectHasContent (storehouseProvider, nameof (storehouseProvider));
			var transaction = storehouseProvider.CreateTransaction ();

			try
			{
				AfterUpdateProcessingState (progress, errorResponse, remoteUpn, transaction);
				transaction.Commit ();
			}
			catch (Exception exception)
			{
				transaction.Rollback ();
				throw exception.PreserveStackTrace ();
			}
		}
	}
}
