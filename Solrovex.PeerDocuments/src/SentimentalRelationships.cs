using System.ComponentModel;

namespace Solrovex.PeerDocuments;

/// <summary>
/// Types of sentimental relationships.
/// </summary>
public enum SentimentalRelationships
{
	/// <summary>
	/// Not specified.
	/// </summary>
	[Description("Not specified")]
	NotSpecified
,	/// <summary>
	/// Single.
	/// </summary>
	Single
,	/// <summary>
	/// With partner.
	/// </summary>
	[Description("With partner")]
	WithPartner
,	/// <summary>
	/// Married.
	/// </summary>
	Married
}
