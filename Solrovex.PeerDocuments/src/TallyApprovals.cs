namespace Solrovex.PeerDocuments;

/// <summary>
/// Approval values with their corresponding generosity for auto-reply messages.
/// </summary>
public enum TallyApprovals
{
	/// <summary>
	/// Blocked.
	/// </summary>
	Black
	/// <summary>
	/// Revoked.
	/// </summary>
,	Revoked
	/// <summary>
	/// Acceptance revoked.
	/// </summary>
,	Suspended
	/// <summary>
	/// Contact and posts blocked, Nodes only.
	/// </summary>
,	Red
	/// <summary>
	/// Contact blocked, posts OK, Cores.
	/// </summary>
,	Yellow
	/// <summary>
	/// Services allowed, contact pending.
	/// Contact OK, posts blocked, unused.
	/// </summary>
,	Blue
	/// <summary>
	/// Contact and posts ok, Cores and unknown other identities.
	/// </summary>
,	Green
	/// <summary>
	/// Anonymous, unused.
	/// </summary>
,	White
	/// <summary>
	/// The names callers use for the approvals above: a mischievous or untrusted peer may send
	/// only anonymous requests, a pending, normal or cordial one may use the services, an
	/// accepted one is known.
	/// </summary>
,	Mischievous = Red
,	UntrustedPeer = Red
,	Pending = Blue
,	Normal = Blue
,	Cordial = Blue
,	Accepted = Green
,	PreApproved = Green
,	UserApproved = Green
,	Trustworthy = Green
}
