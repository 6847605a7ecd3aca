namespace Solrovex.ActionProcessor;
/// <summary>
/// It contains functionality to create encrypted content based on a document, and create a document from an encrypted content, to send messages from one peer to another peer, and to determine how to act to process incoming messages.
/// </summary>
internal class NamespaceDoc
{
}
