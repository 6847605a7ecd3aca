/*
 * Marks a request whose multiframe responses carry a settable per-frame encryption flag.
 */
namespace Solrovex.ActionProcessor
{
	public interface IActionRequestWithMultiframeResponse
	{
		bool ServiceMustEncryptResponsesInFrames { get; set; }
	}
}
