namespace Solrovex.Kernel;

/// <summary>
///     Represents an algorithm that a type's static GetParsingAlgorithm returns for the data it can parse.
/// </summary>
public interface IParsingAlgorithm
{
}
