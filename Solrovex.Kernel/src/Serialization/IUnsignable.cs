namespace Solrovex.Kernel.Serialization;

/// <summary>
///     Marks a document that can't be signed.
/// </summary>
public interface IUnsignable
{
}
