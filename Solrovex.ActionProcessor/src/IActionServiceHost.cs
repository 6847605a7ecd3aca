/*
 * Declares the service-side host, which adds a UI update that takes a service context.
 */
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IActionServiceHost : IActionProcessorHost, IUnclonable, IUnserializable
	{
		void UpdateUi(ActionServiceHostUpdateUiContext updateUiContext);
	}
}
