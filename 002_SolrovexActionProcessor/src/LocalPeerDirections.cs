using System.ComponentModel;

namespace Solrovex.ActionProcessor
{
	/// <summary>
	/// Role of the local peer in an action.
	/// </summary>
	public enum LocalPeerDirections
	{
		Initiator,

		Recipient,

		/// <summary>
		/// Shown as "Imported" wherever the description attribute is read.
		/// </summary>
		[Description("Imported")]RecipientImported
	}
}
