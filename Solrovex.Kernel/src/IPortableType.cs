namespace Solrovex.Kernel;

/// <summary>
///     Marks a type that PortableTypes may register and resolve by name.
/// </summary>
public interface IPortableType
{
}
