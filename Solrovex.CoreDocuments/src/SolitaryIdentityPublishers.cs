using System;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>Index of publishers of solitary identities.
    /// Equality / identity fingerprint criterion: equivalent to the UPN values.</summary>
    public class SolitaryIdentityPublishers
      : KernelSortedList<Locator, SolitaryIdentityPublisher>
    {
        #region Construction

        /// <summary>Index of publishers of solitary identities.
        /// Equality / identity fingerprint criterion: equivalent to the UPN values.</summary>
        public SolitaryIdentityPublishers()
          : base(LocatorComparer.Instance)
          {
            return;
        }

        /// <summary>Index of publishers of solitary identities.
        /// Equality / identity fingerprint criterion: equivalent to the UPN values.</summary>
        /// <param name="identities">The identities.</param>
        public SolitaryIdentityPublishers(
          params SolitaryIdentityPublisher[] identities)
          : base(LocatorComparer.Instance)
        {
            // This overload requires at least one identity; the parameterless constructor gives an
            // empty index.
            ValidationUtils.ArrayHasContent(identities, nameof(identities));

            foreach (SolitaryIdentityPublisher identity in identities)
                { Add(identity); }

            return;
        }

        #endregion


        #region KernelKeyedList<,> Required Overrides

        /// <summary>Calculates the key.</summary>
        /// <param name="item">The item.</param>
        /// <returns>
        /// The key corresponding to the given item.
        /// </returns>
        public override Locator GetKey(SolitaryIdentityPublisher item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));
            // The key is the fingerprint of the UPN, which gives the index its UPN-based equality.
            return item.Upn.Fingerprint;
        }

        #endregion
    }
}
