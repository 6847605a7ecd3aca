namespace Solrovex.Kernel.Serialization;

/// <summary>
///     Marks a type that must never be serialized.
/// </summary>
public interface IUnserializable
{
}
