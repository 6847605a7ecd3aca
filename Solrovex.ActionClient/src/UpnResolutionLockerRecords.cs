namespace Solrovex.ActionClient
{
    using Solrovex.Kernel;

    /// <summary>The <see cref="KernelDictionary{TKey, TValue}"/> of <see cref="UpnResolutionLockerRecord"/>.</summary>
    public class UpnResolutionLockerRecords : KernelDictionary<Locator, UpnResolutionLockerRecord>
    {
        /// <summary>Initializes a new instance of the <see cref="UpnResolutionLockerRecords"/> class.</summary> 
        public UpnResolutionLockerRecords() : base(LocatorComparer.Instance) { }

        /// <summary>Gets the <see cref="UpnResolutionLockerRecord.Upn"/>'s <see cref="CoreDocuments.Upn.Fingerprint"/> from the indicated <see cref="UpnResolutionLockerRecord"/>.</summary>
        /// <param name="item">The <see cref="UpnResolutionLockerRecord"/> from which to derive the key.</param>
        public override Locator GetKey(UpnResolutionLockerRecord item)
        {
            ValidationUtils.ObjectHasContent(item, "item");
            // Must match the key used by UpnResolutionLocker's lookup and removal, which also use
            // upn.Fingerprint.
            return item.Upn.Fingerprint;
        }
    }
}
