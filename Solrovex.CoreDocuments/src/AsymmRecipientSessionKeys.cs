/*
 * Sorted list of recipient entries keyed by each entry's solitary UPN fingerprint, which lets the
 * envelope locate a recipient's entry with Find.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class AsymmRecipientSessionKeys: KernelSortedList<Locator, AsymmRecipientSessionKey>
	{
		// Core logic:
		public AsymmRecipientSessionKeys(): base(LocatorComparer.Instance)
		{
		}

		// Public methods:
		public override Locator GetKey(AsymmRecipientSessionKey item)
		{
			ValidationUtils.ObjectHasContent(item, "item");
			return item.SolitarySessionKey.UpnFingerprint;
		}
	}
}
