/*
 * Helpers for peer documents: extension methods that turn a TallyApprovals level into yes/no
 * permissions, the summarizer behind Post.MessageSummary, and two searches over account speckles
 * by UPN fingerprint. Both searches read each account's local and remote fingerprints from the
 * same two loaded speckle filters. Each returns the first account that matches, or null.
 */
using System.CodeDom.Compiler;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Approval thresholds: below Red is blocked, Green and above is known, White and above may
    /// run local command lines; these depend on the order of TallyApprovals values.
    /// </summary>
    public static class PeerDocumentsUtils
    {
        #region Methods

        public static bool IsBlockedPeer(this TallyApprovals approval)
        {
            return approval < TallyApprovals.Red;
        }


        public static bool IsKnownPeer(this TallyApprovals approval)
        {
            return approval >= TallyApprovals.Green;
        }


        public static bool RemotePeerMayRunLocalCommandLines(this TallyApprovals approval)
        {
            return approval >= TallyApprovals.White;
        }


        public static string GetPostMessageSummary(string message)
        {
            // Delegates to TextUtils.GetBeginning with 500 and the suffix " ......".
            // Post.MessageSummary uses this method, so changing the arguments changes the stored
            // summary filter values.
            return TextUtils.GetBeginning(message, 500, true, 5, " ......");
        }


        public static Speckle FindAccountByLocalAndRemoteUpnFingerprints(Speckles accountSpeckles, Locator localUpnFingerprint, Locator remoteUpnFingerprint)
        {
            ValidationUtils.ObjectHasContent(accountSpeckles, "accountSpeckles");
            ValidationUtils.ObjectHasContent(localUpnFingerprint, "localUpnFingerprint");
            ValidationUtils.ObjectHasContent(remoteUpnFingerprint, "remoteUpnFingerprint");

            foreach (Speckle account in accountSpeckles)
            {
                // The filter identifiers are written out as literal strings, so they must match
                // the identifiers the account speckles were loaded with.
                Locator accountLocalUpnFingerprint = account.GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
                Locator accountRemoteUpnFingerprint = account.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");

                // Equals is called on the non-null arguments, so an account with a missing filter
                // value simply fails to match.
                if (localUpnFingerprint.Equals(accountLocalUpnFingerprint) && remoteUpnFingerprint.Equals(accountRemoteUpnFingerprint)) return account;
            }

            return null;
        }


        /// <summary>
        /// Matches in either direction: for initiator A and recipient B, an account stored as local
        /// A and remote B matches, and so does one stored as local B and remote A.
        /// </summary>
        public static Speckle FindAccountByInitiatorAndRecipientUpnFingerprints(Speckles accountSpeckles, Locator initiatorUpnFingerprint, Locator recipientUpnFingerprint)
        {
            ValidationUtils.ObjectHasContent(accountSpeckles, "accountSpeckles");
            ValidationUtils.ObjectHasContent(initiatorUpnFingerprint, "initiatorUpnFingerprint");
            ValidationUtils.ObjectHasContent(recipientUpnFingerprint, "recipientUpnFingerprint");

            foreach (Speckle account in accountSpeckles)
            {
                // Reads the same local and remote filters as the search above, only under
                // initiator and recipient names.
                Locator accountInitiatorUpnFingerprint = account.GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
                Locator accountRecipientUpnFingerprint = account.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");

                // Here Equals is called on the loaded values, so both filters must be present on
                // every account in the list.
                if ((accountInitiatorUpnFingerprint.Equals(initiatorUpnFingerprint) && accountRecipientUpnFingerprint.Equals(recipientUpnFingerprint))
                    || (accountInitiatorUpnFingerprint.Equals(recipientUpnFingerprint) && accountRecipientUpnFingerprint.Equals(initiatorUpnFingerprint)))
                    return account;
            }

            return null;
        }

        #endregion
    }
}
