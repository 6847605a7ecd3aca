namespace Solrovex.ActionClient
{
    using Solrovex.Kernel;
    using Solrovex.Kernel.Cloning;
    using Solrovex.Kernel.Serialization;

    /// <summary>A record of a lock on further locked resolution of the indicated <see cref="CoreDocuments.Upn"/> by another channel.</summary>
    public class UpnResolutionLockerRecord : IUnclonable, IUnserializable
    {
        private CoreDocuments.Upn _Upn = null!;

        /// <summary>Initializes a new instance of the <see cref="UpnResolutionLockerRecord"/> class.</summary> 
        protected UpnResolutionLockerRecord() { }

        /// <summary>Initializes a new instance of the <see cref="UpnResolutionLockerRecord"/> class.</summary> 
        public UpnResolutionLockerRecord(CoreDocuments.Upn upn)
        {
            Upn = upn;
        }

        /// <summary>Gets the <see cref="CoreDocuments.Upn"/> in question.</summary>
        public CoreDocuments.Upn Upn
        {
            get => _Upn;

            protected set
            {
                // A null UPN is rejected because its fingerprint becomes the dictionary key.
                ValidationUtils.ObjectHasContent(value, "Upn");
                _Upn = value;
            }
        }
    }
}
