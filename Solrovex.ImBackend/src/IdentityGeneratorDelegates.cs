using System;

using Solrovex.Kernel;
using Solrovex.CoreDocuments;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Identity generation started.
	/// </summary>
	public delegate void IdentityGeneratorStartedDelegate();

	/// <summary>
	/// Identity generation ended.
	/// </summary>
	/// <param name="identity">Identity.</param>
	public delegate void IdentityGeneratorEndedDelegate(PrivateIdentity identity);

	/// <summary>
	/// Progress of the identity generation changed.
	/// </summary>
	public delegate void IdentityGeneratorProgressDelegate();
}
