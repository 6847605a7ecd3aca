/*
 * Holds a postal address as a serializable document: a country plus six text parts, each text part
 * passed to ValidationUtils.Text in its setter before it is stored. The full constructor assigns
 * through the properties, so the same checks run there too. The empty constructor runs none of
 * them, leaving every text field null and the country at its enum default.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments;

/// <summary>
/// A physical address.
/// </summary>
public class PhysicalAddress : IDocument
{
    private Countries _Country;
    private string _Province;
    private string _City;
    private string _StreetName;
    private string _StreetNumber;
    private string _Building;
    private string _PostalCode;
    /// <summary>
    /// An empty constructor.
    /// </summary>
    public PhysicalAddress()
    {
    }
    /// <summary>
    /// Constructor 
    /// </summary>
    public PhysicalAddress(Countries country, string province, string city, string streetName, string streetNumber, string building, string postalCode)
    {
        // Assigning through the properties rather than the backing fields sends each text argument
        // through the same check a later assignment would get.
        Country = country;
        Province = province;
        City = city;
        StreetName = streetName;
        StreetNumber = streetNumber;
        Building = building;
        PostalCode = postalCode;
    }
    /// <summary>
    /// The country.
    /// </summary>
    [SerializeAttribute]
    public Countries Country
    {
        get
        {
            return _Country;
        }
        set
        {
            // Country is stored without any check, unlike the six text parts.
            _Country = value;
        }
    }
    /// <summary>
    /// The province.
    /// </summary>
    [SerializeAttribute(MustBeDeserialized = false)]
    public string Province
    {
        get
        {
            return _Province;
        }
        set
        {
            // Province, City and StreetName use the UserDescription rule, and the field is written
            // only after the check returns.
            ValidationUtils.Text(value, -2, -1, TextValidations.UserDescription, "Province", null, null, true);
            _Province = value;
        }
    }
    /// <summary>
    /// The city.
    /// </summary>
    [SerializeAttribute(MustBeDeserialized = false)]
    public string City
    {
        get
        {
            return _City;
        }
        set
        {
            ValidationUtils.Text(value, -2, -1, TextValidations.UserDescription, "City", null, null, true);
            _City = value;
        }
    }
    /// <summary>
    /// The street title.
    /// </summary>
    [SerializeAttribute(MustBeDeserialized = false)]
    public string StreetName
    {
        get
        {
            return _StreetName;
        }
        set
        {
            ValidationUtils.Text(value, -2, -1, TextValidations.UserDescription, "StreetName", null, null, true);
            _StreetName = value;
        }
    }
    /// <summary>
    /// The street number.
    /// </summary>
    [SerializeAttribute(MustBeDeserialized = false)]
    public string StreetNumber
    {
        get
        {
            return _StreetNumber;
        }
        set
        {
            // StreetNumber, Building and PostalCode use SingleLineLocalText instead of
            // UserDescription, with the same remaining arguments as the name fields.
            ValidationUtils.Text(value, -2, -1, TextValidations.SingleLineLocalText, "StreetNumber", null, null, true);
            _StreetNumber = value;
        }
    }
    /// <summary>
    /// The building.
    /// </summary>
    [SerializeAttribute(MustBeDeserialized = false)]
    public string Building
    {
        get
        {
            return _Building;
        }
        set
        {
            ValidationUtils.Text(value, -2, -1, TextValidations.SingleLineLocalText, "Building", null, null, true);
            _Building = value;
        }
    }
    /// <summary>
    /// The postal code.
    /// </summary>
    [SerializeAttribute(MustBeDeserialized = false)]
    public string PostalCode
    {
        get
        {
            return _PostalCode;
        }
        set
        {
            // PostalCode is the last assignment in the full constructor, so its check runs after
            // every other field has already been stored.
            ValidationUtils.Text(value, -2, -1, TextValidations.SingleLineLocalText, "PostalCode", null, null, true);
            _PostalCode = value;
        }
    }
}
