/*
 * Keeps signatures sorted and keyed by the signer's UPN fingerprint; the array constructor
 * requires at least one signature and adds each in order.
 */
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class Signatures: KernelSortedList<Locator, Signature>
	{
		public Signatures():
			base(LocatorComparer.Instance)
		{
		}

		public Signatures(params Signature[] signatures):
			base(LocatorComparer.Instance)
		{
			ValidationUtils.ArrayHasContent(signatures, nameof(signatures));

			foreach (Signature item in signatures)
				Add(item);
		}

		public override Locator GetKey(Signature item)
		{
			ValidationUtils.ObjectHasContent(item, nameof(item));

			return item.UpnFingerprint;
		}
	}
}
