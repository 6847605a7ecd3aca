using Solrovex.Kernel;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    ///     Provides a needed general-list type for upn resolver addresses.
    /// </summary>
    public class UpnResolverAddresses
        : KernelSortedList<string, UpnResolverAddress>
    {
        //
        // Construction
        //

        public UpnResolverAddresses()
            : base(StringInsensitiveComparer.Instance) { }


        /// <summary>
        /// Keys compare without regard to case, so two resolvers whose names differ only in case
        /// collide.
        /// </summary>
        public override string GetKey(UpnResolverAddress item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));

            // A null item is rejected because the list is keyed by the resolver's name.
            return item.Name;
        }
    }
}
