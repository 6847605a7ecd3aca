/*
 * Declares the client-side host, which adds UI callbacks for a revoked service vault and for
 * general update contexts.
 */
using Solrovex.CoreDocuments;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IActionClientHost : IActionProcessorHost, IUnclonable, IUnserializable
	{
		void UpdateUiRevokedServiceVault(Upn serviceUpn);

		void UpdateUi(ActionClientHostUpdateUiContext updateUiContext);
	}
}
