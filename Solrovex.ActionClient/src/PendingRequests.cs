/*
 * List of pending requests with linear lookups by request locator, compared with Locator.Equals.
 */
using Solrovex.Kernel;


namespace Solrovex.ActionClient
{
	public class PendingRequests : KernelList<PendingRequest>
	{
		public PendingRequests () : base ()
		{}



		/// <summary>
		/// Scans in list order, so with duplicate locators the first entry wins; returns null when
		/// nothing matches.
		/// </summary>
		public PendingRequest FindItemByRequestLocator (Locator requestLocator)
		{
			ValidationUtils.ObjectHasContent (requestLocator, nameof (requestLocator));

			foreach (var item in this)
			{
				if (item.RequestLocator.Equals (requestLocator))
					return item;
			}

			return null;
		}





		/// <summary>
		/// Same scan as FindItemByRequestLocator, returning the first matching index, or -1 when
		/// nothing matches.
		/// </summary>
		public int FindIndexByRequestLocator (Locator requestLocator)
		{
			ValidationUtils.ObjectHasContent (requestLocator, nameof (requestLocator));
			var itemCount = Count;

			for (int i = 0; i < itemCount; i++)
			{
				if (Items[i].RequestLocator.Equals (requestLocator))
					return i;
			}

			return -1;
		}
	}
}
