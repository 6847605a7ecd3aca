using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>The stamp asserts that the contained documents were sent by their
    /// <see cref="Document.Author"/> values and include timing information about when each
    /// user has completed some necessary operations to prepare the documents for processing.
    /// When a document has at least one stamp, the document timing information is more reliable.</summary>
    public class Stamps
      : KernelSortedList<Locator, Stamp>
    {
        #region Construction

        /// <summary>The stamp asserts that the contained documents were sent by their
        /// <see cref="Document.Author"/> values and include timing information about when each
        /// user has completed some necessary operations to prepare the documents for processing.
        /// When a document has at least one stamp, the document timing information is more reliable.</summary>
        public Stamps()
          : base(LocatorComparer.Instance)
          {
            return;
        }

        #endregion


        #region KernelKeyedList<,> Required Overrides

        /// <summary>Calculates the key from the item value.</summary>
        /// <param name="item">The item.</param>
        /// <returns>
        /// The key corresponding to the given item.
        /// </returns>
        public override Locator GetKey(Stamp item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));
            // Stamps are keyed by instance locator, so several stamps may share a recipient or an
            // initiator.
            return item.InstanceLocator;
        }

        #endregion
    }
}
