/// <summary>
/// Contains the kernel documents of the Peer Documents Framework.
/// </summary>
namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Empty placeholder type that carries the namespace documentation.
    /// </summary>
    class NamespaceDoc
    {
    }
}
