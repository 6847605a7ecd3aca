/*
 * Declares a locatable sheaf that also exposes its access granter's locator.
 */
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IAccessGranterLocatorContainer : ISheaf, ILocatable
	{
		Locator AccessGranterLocator
		{
			get;
		}
	}
}
