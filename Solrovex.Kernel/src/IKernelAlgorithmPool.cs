/*
 * Hands out the text encoding and communication frame algorithm through two getters.
 */
namespace Solrovex.Kernel;

public interface IKernelAlgorithmPool
{
    TextEncoding GetTextEncoding();

    ICommunicationFrameAlg GetCommunicationFrameAlg();
}
