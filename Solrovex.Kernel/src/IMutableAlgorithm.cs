namespace Solrovex.Kernel;

/// <summary>
///     Represents a registrable algorithm with its own state, such as a key.
/// </summary>
public interface IMutableAlgorithm : IRegistrableAlgorithm
{
}
