namespace Solrovex.Kernel;

/// <summary>
///     Represents an algorithm that RegistrableAlgorithms finds and creates by its name.
/// </summary>
public interface IRegistrableAlgorithm
{
}
