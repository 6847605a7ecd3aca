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
		[Description("Imported")]RecipientImported,

		/// <summary>
		/// A letter not sent yet.
		/// </summary>
		Draft,

		/// <summary>
		/// Either direction, when a caller asks for any.
		/// </summary>
		Both,

		// The names callers use for the directions above.
		Sender = Initiator,
		Outbound = Initiator,
		To = Initiator,
		Inbound = Recipient,
		From = Recipient,
		Remote = Recipient
	}
}
