/*
 * A Sheaf document tied to one remote peer by that peer's UPN fingerprint, which is serialized and
 * also exposed as a speckle filter. It can also carry the peer's IP address, which is serialized
 * but marked as not required on deserialization. GetIpAddressBuffer returns the address's raw
 * bytes, or null when no address is set.
 */
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    public class Ephemerid : Sheaf, IRemoteUpnFingerprintContainer
    {
        #region Constructors

        protected Ephemerid() { } // Facilitates deserialization


        public Ephemerid(Locator instanceLocator, Locator remoteUpnFingerprint)
            : base(instanceLocator)
        {
            RemoteUpnFingerprint = remoteUpnFingerprint;
        }

        #endregion


        #region SpeckleFilter identifier constants

        public const string RemoteUpnFingerprintFilterIdentifier = "Ephemerid.RemoteUpnFingerprint#4";

        #endregion


        #region Properties

        [Serialize]
        [SpeckleFilter(RemoteUpnFingerprintFilterIdentifier)]
        public Locator RemoteUpnFingerprint
        {
            get { return _RemoteUpnFingerprint; }
            protected set
            {
                // A null fingerprint fails validation, so the public constructor can't produce an
                // instance without one.
                ValidationUtils.ObjectHasContent(value, "RemoteUpnFingerprint");

                _RemoteUpnFingerprint = value;
            }
        }
        private Locator _RemoteUpnFingerprint;


        [Serialize(MustBeDeserialized = false)]
        public PeerIpAddress IpAddress
        {
            get { return _IpAddress; }
            set { _IpAddress = value; }
        }
        private PeerIpAddress _IpAddress;

        #endregion


        public byte[] GetIpAddressBuffer()
        {
            // Returns null rather than throwing when no address has been set.
            if (IpAddress == null) return null;

            return IpAddress.IpAddress;
        }
    }
}
