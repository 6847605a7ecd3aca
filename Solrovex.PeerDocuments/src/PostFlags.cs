namespace Solrovex.PeerDocuments;

/// <summary>
/// Types of information flags to store information about documents.
/// </summary>
public enum PostFlags
{
	/// <summary>
	/// Archive of letters, already seen.
	/// </summary>
	Archive
,	/// <summary>
	/// Favorited letter.
	/// </summary>
	Favorite
,	/// <summary>
	/// Received letter, still in the main page.
	/// </summary>
	Main
,	/// <summary>
	/// Letter document that has to continue active and searchable.
	/// </summary>
	Ongoing
,	/// <summary>
	/// Deleted letter (not completely deleted).
	/// </summary>
	Trash
}
