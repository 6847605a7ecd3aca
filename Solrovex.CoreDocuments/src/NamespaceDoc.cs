namespace Solrovex.CoreDocuments
{
	/// <summary>
	///    <c>NamespaceDoc</c> is a documentation class.
	/// </summary>
	/// <remarks>
	/// This namespace contains several data structures that are intended to
	/// be used as Speckle documents. These structures serialize signatures,
	/// authentication, password hashing and document containers.
	/// 
	/// Speckle documents are one of the heart of this framework. They're exchanged,
	/// encrypted, hashed, signed and serialized between nodes and actors.
	/// </remarks>
	internal class NamespaceDoc
	{
	}
}
