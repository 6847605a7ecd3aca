/*
 * Holds one peer IP address as raw bytes together with the UTC time the object was created, and
 * compares addresses by their byte contents. PeerIpAddresses keys its sorted list on these bytes
 * and uses CreationTime to pick the most recent entry.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using System;
namespace Solrovex.PeerDocuments
{
    public class PeerIpAddress: IDocument
    {
        #region Private/protected fields...
        /// <summary>
        /// Stamped with the current UTC time whenever an instance is constructed, through either
        /// constructor.
        /// </summary>
        DateTime _CreationTime = DateTime.UtcNow;
        byte[] _IpAddress;
        #endregion

        #region Constructors and destructor...

        /// <summary>
        /// CTOR.
        /// </summary>
        protected PeerIpAddress(): base()
        {

        }

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="ipAddress"></param>
        public PeerIpAddress(byte[] ipAddress): this()
        {
            this.IpAddress = ipAddress;
        }

        #endregion

        #region Public properties...
        [Serialize]
        public DateTime CreationTime
        {
            get
            {
                return _CreationTime;
            }
            protected set
            {
                _CreationTime = value;
            }
        }
        [Serialize]
        public byte[] IpAddress
        {
            get
            {
                return _IpAddress;
            }
            protected set
            {
                ValidationUtils.ArrayHasContent(value, nameof(IpAddress));
                _IpAddress = value;
            }
        }
        #endregion

        #region Public methods...
        public static bool Equals(PeerIpAddress ipAddress1, PeerIpAddress ipAddress2)
        {
            // Two nulls are equal and exactly one null is unequal; otherwise the byte arrays
            // decide, so two separate instances both holding [10,0,0,1] compare equal.
            if (ipAddress1 == null && ipAddress2 == null)
                return true;
            if (ipAddress1 == null && ipAddress2 != null)
                return false;
            if (ipAddress1 != null && ipAddress2 == null)
                return false;
            return BufferUtils.Equals(ipAddress1.IpAddress, ipAddress2.IpAddress);
        }

        /// <summary>
        /// An instance overload that returns false for null, because the instance itself is
        /// non-null; it does not override object.Equals.
        /// </summary>
        public bool Equals(PeerIpAddress ipAddress)
        {
            if (ipAddress == null)
                return false;
            return BufferUtils.Equals(this.IpAddress, ipAddress.IpAddress);
        }
        #endregion
    }
}
