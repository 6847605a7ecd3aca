namespace Solrovex.PeerDocuments;

/// <summary>
/// Constants with PeerDocuments project scope. 
/// </summary>
public static class PeerDocumentsConsts
{
	/* ActionRequests. */
	/// <summary>
	/// Number of days for <see cref="ActionRequest"/>s to be valid until <see cref="Document.TimeFromGenesis"/>.
	/// </summary>
	public const int ActionRequestValidityInDays = 16;
	/// <summary>
	/// The number of minutes that <see cref="ActionRequest"/>s are valid for, 
	/// by default, until <see cref="Document.TimeFromGenesis"/>.
	/// </summary>
	public const int ActionRequestValidity = PeerDocumentsConsts.ActionRequestValidityInDays * 24 * 60;

	/* Approvals. */
	/// <summary>
	/// Minimum approval for unmasked knowledge of peer profiles. 
	/// </summary>
	public const TallyApprovals KnownPeerTallyApprovalMin
	= TallyApprovals.Yellow;
	/// <summary>
	/// Minimum approval for an identity to distort the aggregation of its own 
	/// tallies with tallies assigned directly by UPN. 
	/// </summary>
	public const TallyApprovals ProcessNonAnonymousActionRequestsTallyApprovalMin
	= TallyApprovals.Red;
	/// <summary>
	/// Minimum approval for non-blocked accounts. 
	/// </summary>
	public const TallyApprovals NotBlockedAccountTallyApprovalMin
	= TallyApprovals.Red;
	/// <summary>
	/// Minimum approval for receiving files. 
	/// </summary>
	public const TallyApprovals ReceiveFilesTallyApprovalMin
	= TallyApprovals.Blue;
	/// <summary>
	/// Minimum approval for showing photos to an identity. 
	/// </summary>
	public const TallyApprovals SendPhotoTallyApprovalMin
	= TallyApprovals.Blue;
	/// <summary>
	/// Minimum approval for showing direct information. 
	/// </summary>
	public const TallyApprovals SendIntimateInfoTallyApprovalMin
	= TallyApprovals.Green;
	/// <summary>
	/// Approval for allowing an identity to send commands directly to a peer 
	/// without moderation.
	/// </summary>
	public const TallyApprovals RemotePeerMayRunLocalCommandLinesTallyApprovalMin
	= TallyApprovals.White;
	/// <summary>
	/// Minimum approval for creating a new account.
	/// </summary>
	public const TallyApprovals CreateAccountApprovalMin
	= TallyApprovals.Blue;
	
	/* Images. */
	/// <summary>
	/// Width of croppable rectangle image, in points, for the thumb size.
	/// </summary>
	public const double ThumbSizedPhotoWidth
	= 192.0;
	/// <summary>
	/// Width of croppable rectangle image, in points, for the thumb size.
	/// </summary>
	public const int ThumbSizedPhotoWidthInt
	= (int)PeerDocumentsConsts.ThumbSizedPhotoWidth;
	/// <summary>
	/// Height of croppable rectangle image, in points, for the thumb size.
	/// </summary>
	public const double ThumbSizedPhotoHeight
	= 192.0;
	/// <summary>
	/// Height of croppable rectangle image, in points, for the  thumb size.
	/// </summary>
	public const int ThumbSizedPhotoHeightInt
	= (int)PeerDocumentsConsts.ThumbSizedPhotoHeight;
	/// <summary>
	/// Width of croppable rectangle image, in points, for the full size.
	/// </summary>
	public const double FullSizedPhotoWidth
	= 384.0;
	/// <summary>
	/// Width of croppable rectangle image, in points, for the full size.
	/// </summary>
	public const int FullSizedPhotoWidthInt
	= (int)PeerDocumentsConsts.FullSizedPhotoWidth;
	/// <summary>
	/// Height of croppable rectangle image, in points, for the full size.
	/// </summary>
	public const double FullSizedPhotoHeight
	= 576.0;
	/// <summary>
	/// Height of croppable rectangle image, in points, for the full size.
	/// </summary>
	public const int FullSizedPhotoHeightInt
	= (int)PeerDocumentsConsts.FullSizedPhotoHeight;
	/// <summary>
	/// Image quality, between 0 and 100 inclusive.
	/// </summary>
	public const int PhotoQuality
	= 80;
	/// <summary>
	/// Age above which emoticons are not censored. 
	/// </summary>
	public const int MayShowSensualEmoticonsAge
	= 16;
	/* Post messages. */
	/// <summary>
	/// Maximum length for <see cref="PostMessageBase.MessageBody"/>.
	/// </summary>
	public const int PostMessageSizeMax
	= 100000;
	/// <summary>
	/// Maximum length for the message summary.
	/// </summary>
	public const int PostMessageSummarySizeMax
	= 500;
	/// <summary>
	/// Maximum of lines to show in message summary.
	/// </summary>
	public const int PostMessageSummaryLineCountMax
	= 5;
	/// <summary>
	/// Append's this string to message summary when 
	/// <see cref="PostMessageBase.HasMoreContent"/>.
	/// </summary>
	public const string PostMessageHasMoreContentSuffix
	= " ......";
	/// <summary>
	/// When text is too long and has to be shortened for ease of
	/// presentation, this string is appended to the text. 
	/// </summary>
	public const string TextWasTruncatedSuffix
	= "…";
	/// <summary>
	/// Maximum size for <see cref="LetterImagePreview"/>, in bytes.
	/// </summary>
	public const int LetterImagePreviewSizeMax = 10000000;
	/// <summary>
	/// Maximum number of image attached files that <see cref="Presenter"/> will
	/// show there <see cref="LetterImagePreview"/> attribute.
	/// </summary>
	public const int ShowPreviewsForAttachedImageFilesCountMax = 3;
}
