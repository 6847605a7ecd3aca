using Solrovex.Kernel;
using System.Security.Cryptography;
using System.Net.PeerToPeer;

namespace Solrovex.Pnrp
{
    /// <summary>
    /// A sorted list of peer registrations.
    /// </summary>
    public class PeerRegistrations : KernelSortedList<Locator, PeerRegistration>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public PeerRegistrations() : base(LocatorComparer.Instance)
        {
        }

        #endregion


        #region Methods

        /// <summary>
        /// Gets the key of the specified peer registration.
        /// </summary>
        /// <param name="item">
        /// The peer registration.
        /// </param>
        /// <returns>
        /// The locator of the parent of the peer registration.
        /// </returns>
        public override Locator GetKey(PeerRegistration item)
        {
            // Each parent locator is the key, so one parent can hold only one peer registration in
            // this list.
            ValidationUtils.ObjectHasContent(item, "item");

            return item.ParentLocator;
        }

        #endregion
    }
}
