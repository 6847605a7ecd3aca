/*
 * Stores a name and text value as a serialized pair; the name is checked in its protected setter,
 * so every assignment through it, the constructor's included, rejects a name without content.
 */
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: NameValueField
   * Role:
   *   
   * Notes:
   *
   ****************************************************************************/
  public class NameValueField {

    // Constructors /////////////////////////////////////////////////////////

    public NameValueField(string name, string value) {
      // A name must have text, but the value may be empty or null.
      Name = name;
      Value = value;
    }


    // Properties ///////////////////////////////////////////////////////////

    private string _Name;
    [SD]
    public string Name {
      get {
        return _Name;
      }
      protected set {
        // The check runs before the field is set, so a rejected name leaves the earlier one in
        // place.
        ValidationUtils.TextHasContent(value, "Name");
        _Name = value;
      }
    }


    private string _Value;
    [SD]
    public string Value {
      get {
        return _Value;
      }
      protected set {
        _Value = value;
      }
    }


  }

}
