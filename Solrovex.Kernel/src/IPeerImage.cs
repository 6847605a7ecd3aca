namespace Solrovex.Kernel;

using Serialization;

/// <summary>
///     Represents a peer image.
/// </summary>
public interface IPeerImage : IDocument
{
    /// <summary>
    /// Text describing the image.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Raw bytes of the image.
    /// </summary>
    byte[] ImageData { get; }
}
