/*
 * Size-limited dictionary of recipient access states, keyed by recipient UPN fingerprint, with
 * each record's creation time given as its age for the limit.
 */
using System;
using Solrovex.Kernel;


namespace Solrovex.ActionClient
{
	public class RecipientAccessStates : KernelDictionaryWithLimit<Locator, RecipientAccessState>
	{
		public RecipientAccessStates ()
			: base (LocatorComparer.Instance) {}



		protected override DateTime GetItemAge (RecipientAccessState item)
		{
			return item.CreationTime;
		}



		public override Locator GetKey (RecipientAccessState item)
		{
			ValidationUtils.ObjectHasContent (item, nameof (item));

			return item.RecipientUpnFingerprint;
		}
	}
}
