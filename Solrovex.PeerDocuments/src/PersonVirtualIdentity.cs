/*
 * Extends VirtualIdentity with personal details: family and given names, gender and a sentimental
 * relationship value. The names are optional text, checked as printable rows when set. The two
 * enum values are serialized without MustBeDeserialized = false, and their setters accept any
 * value. Vault.GetPresenter places a fresh instance of this type into any appendix whose intimate
 * information is withheld.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Personal identity description, which can be inherited to be extended.
    /// </summary>
    public class PersonVirtualIdentity: VirtualIdentity
    {
        #region Private/protected fields...
        string _FamilyName;
        string _GivenName;
        /// <summary>
        /// Both enum fields start at their types' default value, and their setters store any value
        /// without checks.
        /// </summary>
        Genders _Gender;
        SentimentalRelationships _SentimentalRelationship;
        #endregion

        #region Constructors and destructor...
        /// <summary>
        /// CTOR.
        /// </summary>
        public PersonVirtualIdentity(): base()
        {
        }
        #endregion

        #region Public properties...
        [Serialize(MustBeDeserialized = false)]
        public string FamilyName
        {
            get
            {
                return _FamilyName;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableRow, nameof(FamilyName), throwOnEmpty: true);
                _FamilyName = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public string GivenName
        {
            get
            {
                return _GivenName;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableRow, nameof(GivenName), throwOnEmpty: true);
                _GivenName = value;
            }
        }
        [Serialize]
        public Genders Gender
        {
            get
            {
                return _Gender;
            }
            set
            {
                _Gender = value;
            }
        }
        [Serialize]
        public SentimentalRelationships SentimentalRelationship
        {
            get
            {
                return _SentimentalRelationship;
            }
            set
            {
                _SentimentalRelationship = value;
            }
        }
        #endregion
    }
}
