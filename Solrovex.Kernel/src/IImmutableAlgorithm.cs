namespace Solrovex.Kernel;

/// <summary>
///     Represents a registrable algorithm without state, so one instance may be shared.
/// </summary>
public interface IImmutableAlgorithm : IRegistrableAlgorithm
{
}
