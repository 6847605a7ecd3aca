namespace Solrovex.ApplicationBackend
	{
	/// <summary>
	/// The states the tray icon shows; each name with ".ico" names an embedded icon of the program.
	/// </summary>
	public enum ApplicationNotifications
		{
		None,
		OneNotStarted,
		AllServicesStarted,
		AllStarted,
		NewLetter,

		// The names the program notifies with: all started, a UPN not registered while the
		// resolvers are used, a service not started while they are unused, and a received letter.
		Standard = AllStarted,
		ErrorsUpn = OneNotStarted,
		ErrorsNaked = OneNotStarted,
		NewTransientLetter = NewLetter
		}
	}
