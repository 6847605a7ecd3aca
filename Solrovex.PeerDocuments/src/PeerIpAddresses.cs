/*
 * A sorted collection of PeerIpAddress entries, keyed by their address bytes and ordered with
 * BufferComparer, with a lookup for the newest entry by creation time.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.PeerDocuments
{
    public class PeerIpAddresses: KernelSortedList<byte[], PeerIpAddress>
    {
        #region Constructors and destructor...
        /// <summary>
        /// CTOR.
        /// </summary>
        public PeerIpAddresses(): base(BufferComparer.Instance)
        {

        }
        #endregion

        #region Public properties...

        #endregion

        #region Public methods...
        public override byte[] GetKey(PeerIpAddress item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));
            // The key is the item's own byte array, so two entries with identical address bytes
            // map to the same key.
            return item.IpAddress;
        }

        /// <summary>
        /// Gets the most recent address, according to <see cref="PeerIpAddress.CreationTime"/>.
        /// </summary>
        /// <returns></returns>
        public PeerIpAddress GetMostRecent()
        {
            DateTime creationTime = DateTime.MinValue;
            PeerIpAddress address = default;
            // Scans every entry, and >= lets a later entry in enumeration order win a tie: two
            // entries both created at 10:00 yield the second one, and an empty collection returns
            // null.
            foreach (PeerIpAddress c in this)
            {
                if (c.CreationTime >= creationTime)
                {
                    creationTime = c.CreationTime;
                    address = c;
                }
            }
            return address;
        }
        #endregion
    }
}
