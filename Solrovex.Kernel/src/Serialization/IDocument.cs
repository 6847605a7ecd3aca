namespace Solrovex.Kernel.Serialization;

/// <summary>
///     Marks a document: a type whose [Serialize] properties the serializers write and read. The
///     deserializers find each node's type among the portable types, so every document is one.
/// </summary>
public interface IDocument : IPortableType
{
}
