using System;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Contains class-wide helper methods for <see cref="ApplicationDocuments"/>.</para>
    /// </summary>
    public static class ApplicationDocumentsUtils
    {
        /// <summary>
        /// <para>Returns a human readable text describing the progress of the attached files transfer to the  
        /// local peer. If no attached files are present, <see langword="null"/> is returned.</para>
        /// </summary>
        /// <param name="attachedFilesCount">Number of attached files received so far.</param>
        /// <param name="lastProcessingAttemptOfAttachedFiles">The last processing attempt recorded for these  
        /// attachments or <see langword="null"/> if no attempt has been recorded yet.</param>
        /// <param name="attachedFilesProgress">The progress of the transfer in the range 0...100%.</param>
        /// <returns>State of received attached files.</returns>
        public static string GetAttachedFilesState(int attachedFilesCount, ActionLastProcessingAttempt lastProcessingAttemptOfAttachedFiles, double attachedFilesProgress)
        {
            // A count of zero or less means no attachments, so no state text is shown at all.
            if (attachedFilesCount <= 0)
                return null;

            // A denied or failed request wins over any progress value, so a stalled transfer shows
            // the failure instead of a stale percentage.
            if (lastProcessingAttemptOfAttachedFiles != null && lastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.RequestDeniedOrAnsweredNoOrError)
                return lastProcessingAttemptOfAttachedFiles.ProcessingState.ToString();

            // A completed request, whether or not replies were sent, counts as transferred even if
            // the progress value never reached 100.
            if (lastProcessingAttemptOfAttachedFiles != null && (lastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.RequestCompleteNoRepliesSent ||
                                                                 lastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.ReplyCompleteAndSent))
            {
                // The template appends a check mark to the count, for example 3 files gives "3 √".
                return String.Format(ApplicationDocumentsConsts.AttachedFilesTransferredStateTemplate, attachedFilesCount);
            }

            // Progress is consulted only after the terminal states, so it cannot hide a denial or
            // completion.
            if (attachedFilesProgress > 0)
            {
                // Progress at or above 100 is shown as transferred rather than as a percentage
                // over one hundred.
                if (attachedFilesProgress >= 100)
                    return String.Format(ApplicationDocumentsConsts.AttachedFilesTransferredStateTemplate, attachedFilesCount);

                // Progress is formatted to three decimals, for example 42.5 gives "42.500%".
                return String.Format(ApplicationDocumentsConsts.AttachedFilesTransferringStateTemplate, attachedFilesProgress);
            }

            // Pending states are reported only when no progress has arrived yet.
            if (lastProcessingAttemptOfAttachedFiles != null && (lastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.CreatedNoRequestSent ||
                                            lastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.RequestSentNoReplyReceived))
            {
                return lastProcessingAttemptOfAttachedFiles.ProcessingState.ToString();
            }

            // With no attempt and no progress, only the bare count is shown.
            return attachedFilesCount.ToString();
        }
    }
}
