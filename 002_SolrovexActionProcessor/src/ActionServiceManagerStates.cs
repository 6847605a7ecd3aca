namespace Solrovex.ActionProcessor
{
	/// <summary>
	/// Aggregate listening state reported by AreAllRegisteredAndListening.
	/// </summary>
	public enum ActionServiceManagerStates
	{
		AllRegisteredAndListening,

		OneNotRegisteredOrListening,

		Unknown
	}
}
