/*
 * Sorted collection of session keys keyed by UPN fingerprint. Envelope decryption XORs every key
 * it holds into the document key.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class AsymmSessionKeys: KernelSortedList<Locator, AsymmSessionKey>
	{
		// Core logic:
		public AsymmSessionKeys(): base(LocatorComparer.Instance)
		{
		}

		// Public methods:
		public override Locator GetKey(AsymmSessionKey item)
		{
			ValidationUtils.ObjectHasContent(item, "item");
			return item.UpnFingerprint;
		}
	}
}
