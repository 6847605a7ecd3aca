/*
 * Collection of action client channels, sorted with LocatorComparer and keyed by each channel's
 * RequestLocator.
 */
using Solrovex.Kernel;


namespace Solrovex.ActionClient
{
	public class ActionClientChannels : KernelSortedList<Locator, ActionClientChannel>
	{
		public ActionClientChannels ()
			: base (LocatorComparer.Instance) {}



		public override Locator GetKey (ActionClientChannel item)
		{
			ValidationUtils.ObjectHasContent (item, nameof (item));

			return item.RequestLocator;
		}
	}
}
