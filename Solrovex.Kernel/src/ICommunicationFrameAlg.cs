namespace Solrovex.Kernel;

/// <summary>
///     Represents an immutable communication frame algorithm that should operate synchronously.
/// </summary>
public interface ICommunicationFrameAlg : IImmutableAlgorithm
{
    /// <summary>
    /// Number of bytes the header occupies in a frame.
    /// </summary>
    int HeaderSize { get; }

    /// <summary>
    /// Takes the body and returns a header for it.
    /// </summary>
    byte[] SetupHeader(byte[] body);

    /// <summary>
    /// Encodes and decodes are expected to be inverses for a frame body.
    /// </summary>
    byte[] EncodeBody(byte[] message);

    byte[] DecodeBody(byte[] body);
}
