namespace Solrovex.Kernel.Serialization;

/// <summary>
///     Marks a document: a type whose [Serialize] properties the serializers write and read.
/// </summary>
public interface IDocument
{
}
