namespace Solrovex.Kernel;

/// <summary>
///     Represents an immutable progression algorithm that should operate synchronously.
/// </summary>
public interface IProgressionAlgorithm : IImmutableAlgorithm
{
    /// <summary>
    ///     Takes a seed value and, through an algorithm, returns a progression of bytes of the specified output size.
    /// </summary>
    /// <param name="seed">Seed to be used in the progression algorithm.</param>
    /// <param name="size">The size of the output.</param>
    /// <returns>The progression of bytes.</returns>
    byte[] GetProgressionBytes(byte[] seed, int size);
}
