/*
 * Extends VirtualIdentity with one optional serialized text, the service legal contract, for
 * identities that describe an organization rather than a person.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Organization identity description, which can be inherited to be extended.
    /// </summary>
    public class OrganizationVirtualIdentity: VirtualIdentity
    {
        #region Private/protected fields...
        string _ServiceLegalContract;
        #endregion

        #region Constructors and destructor...
        /// <summary>
        /// CTOR.
        /// </summary>
        public OrganizationVirtualIdentity(): base()
        {
        }
        #endregion

        #region Public properties...
        [Serialize(MustBeDeserialized = false)]
        public string ServiceLegalContract
        {
            get
            {
                return _ServiceLegalContract;
            }
            set
            {
                // Validated as a printable buffer, with 100000 passed in the position where the
                // other text properties of these identity types pass -1.
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, 100000, KernelTextValidations.PrintableBuffer, nameof(ServiceLegalContract), throwOnEmpty: true);
                _ServiceLegalContract = value;
            }
        }
        #endregion
    }
}
