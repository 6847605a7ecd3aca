/*
 * Identifies an item by a byte buffer of 16 to 128 bytes. Equality, hashing and ordering all
 * depend only on those bytes, through BufferUtils. The setter is protected, so the value is fixed
 * after construction except in derived types.
 */
using System;
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {

  /*****************************************************************************
   * Class: Locator
   * Role:
   *   It locates a an artifact in the Web of Trust.
   * Notes:
   *   
   ****************************************************************************/
  public class Locator {
    public const int ValueSizeMin = 16;
    public const int ValueSizeMax = 128;
    public const int ValueSizeDef = 32;

 
    /// <summary>
    /// Shared instance built from a newly allocated buffer of the minimum length, so it passes the
    /// size check.
    /// </summary>
    public static readonly Locator Dummy = new Locator(new byte[ValueSizeMin]);


    // Constructors /////////////////////////////////////////////////////////

    protected Locator() {}


    public Locator(byte[] value) {
      Value = value;
    }


    // Properties ///////////////////////////////////////////////////////////

    private byte[] _Value;
    [SD]
    public byte[] Value {
      get {
        return _Value;
      }
      protected set {
        // The array is stored by reference, not copied, so later writes to the caller's array
        // change this locator's equality, hash and order.
        ValidationUtils.Array(value, ValueSizeMin, ValueSizeMax, "Value"); 
        _Value = value;
      }
    }
  

    // Methods //////////////////////////////////////////////////////////////

    public override int GetHashCode() {
      // Computed from the bytes alone, like Equals, so locators with equal bytes hash alike.
      return BufferUtils.ComputeChecksum32(Value, 0);
    }


    public override string ToString() {
      string text = TextUtils.ArrayToMoteText32(Value, 4, " ");
      return text;
    }


    public bool Equals(Locator locator) {
      ValidationUtils.ObjectHasContent(locator, "locator");
      return BufferUtils.Equals(Value, locator.Value);
    }


    public override bool Equals(object locator) {
      return Equals((locator as Locator));
    }


    public int Compare(Locator locator) {
      ValidationUtils.ObjectHasContent(locator, "locator");
      // Orders by the buffer contents; LocatorComparer exposes this to sorted collections.
      return BufferUtils.Compare(Value, locator.Value);
    }


  }

}
