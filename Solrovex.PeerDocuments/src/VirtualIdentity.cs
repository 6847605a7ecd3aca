/*
 * Abstract base for the optional identity details carried in an Appendix: email address, phone
 * number, website, birth date and an intimate note. Each text property is validated, with a text
 * kind matching its content, only when assigned, so any of them may stay null.
 * PersonVirtualIdentity and OrganizationVirtualIdentity extend it with their own fields.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Virtual identity description, which can be inherited to be extended.
    /// </summary>
    public abstract class VirtualIdentity: IDocument
    {
        #region Private/protected fields..
        /// <summary>
        /// Starts at KernelConsts.DateMin, which is also the lower bound passed to the BirthDate
        /// setter's check, so an unset birth date equals that bound rather than DateTime.MinValue.
        /// </summary>
        DateTime _BirthDate = KernelConsts.DateMin;
        string _EmailAddress;
        string _PhoneNumber;
        string _WebsiteUrl;
        string _IntimateNote;
        #endregion
        #region Constructors and destructor..
        /// <summary>
        /// CTOR.
        /// </summary>
        protected VirtualIdentity()
        {

        }
        #endregion

        #region Public properties...

        [Serialize(MustBeDeserialized = false)]
        public string EmailAddress
        {
            get
            {
                return _EmailAddress;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableAddress, nameof(EmailAddress), throwOnEmpty: true);
                _EmailAddress = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public string PhoneNumber
        {
            get
            {
                return _PhoneNumber;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableNumber, nameof(PhoneNumber), throwOnEmpty: true);
                _PhoneNumber = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public string WebsiteUrl
        {
            get
            {
                return _WebsiteUrl;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableUri, nameof(WebsiteUrl), throwOnEmpty: true);
                _WebsiteUrl = value;
            }
        }

        /// <summary>
        /// Unlike the text properties, BirthDate is serialized without MustBeDeserialized = false,
        /// and its setter checks the value against KernelConsts.DateMin and DateTime.MaxValue.
        /// </summary>
        [Serialize]
        public DateTime BirthDate
        {
            get
            {
                return _BirthDate;
            }
            set
            {
                ValidationUtils.Time(value, KernelConsts.DateMin, DateTime.MaxValue, nameof(BirthDate));
                _BirthDate = value;
            }
        }
        /// <summary>
        /// This note, like every other field here, leaves published presenters when
        /// Vault.GetPresenter swaps in a new empty identity.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public string IntimateNote
        {
            get
            {
                return _IntimateNote;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableParagraph, nameof(IntimateNote), throwOnEmpty: true);
                _IntimateNote = value;
            }
        }
        #endregion
    }
}
