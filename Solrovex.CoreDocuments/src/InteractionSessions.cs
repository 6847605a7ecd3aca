using System.Collections.Generic;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class InteractionSessions: KernelSortedList<Locator, InteractionSession>
	{
		public InteractionSessions(): base(LocatorComparer.Instance)
		{
		}
		
		
		public override Locator GetKey(InteractionSession item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));
            return item.InstanceLocator;
		}


        /// <summary>
        /// Removes every session that HasExpired reports as expired for the given lifetime.
        /// </summary>
        public void RemoveExpired(int lifetimeMax)
        {
            // We collect the keys of expired sessions first to be able to remove them later without losing the ability to parse this list.
            List<Locator> keysToRemove = new List<Locator>();
            foreach (KeyValuePair<Locator, InteractionSession> kvp in this.Items)
            {
                if (KernelUtils.HasExpired(kvp.Value, lifetimeMax, false))
                    keysToRemove.Add(kvp.Key);
            }

            // Removal happens after the loop so the list isn't changed while being enumerated.
            foreach (Locator key in keysToRemove)
            {
                this.Remove(key);
            }
        }
	}
}
