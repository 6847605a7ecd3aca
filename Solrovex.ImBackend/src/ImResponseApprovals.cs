using Solrovex.PeerDocuments;

namespace Solrovex.ImBackend
{
    /// <summary>
    /// The tally approvals a contact needs before its responses may act on the local computer, such as
    /// changing the wallpaper or adding custom emoticons.
    /// </summary>
    public static class ImResponseApprovals
    {
        public const TallyApprovals ApprovedByAccount = TallyApprovals.Accepted;
    }
}
