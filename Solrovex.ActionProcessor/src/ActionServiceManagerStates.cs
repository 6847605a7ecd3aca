namespace Solrovex.ActionProcessor
{
	/// <summary>
	/// Aggregate listening state reported by AreAllRegisteredAndListening.
	/// </summary>
	public enum ActionServiceManagerStates
	{
		AllRegisteredAndListening,

		OneNotRegisteredOrListening,

		Unknown,

		// The names callers use for the states above: everything started, still starting (some
		// registration or listener is not up), and not readable now (the manager is busy), which
		// leaves the shown state unchanged.
		Working = AllRegisteredAndListening,
		AllRegistered = AllRegisteredAndListening,
		Starting = OneNotRegisteredOrListening,
		NotAllRegistered = OneNotRegisteredOrListening,
		Busy = Unknown,
		RegisteredAndListening = Unknown
	}
}
