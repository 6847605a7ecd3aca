/*
 * Declares the base host contract, a single boolean maintenance check.
 */
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IActionProcessorHost : IUnclonable, IUnserializable
	{
		bool CheckMaintenance();
	}
}
