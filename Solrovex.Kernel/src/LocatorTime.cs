/*
 * Pairs a Locator with a DateTime. Both are set by the public constructor and can change
 * afterwards only through derived types. The locator must be non-null, while any time value is
 * accepted.
 */
using System;
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: LocatorTime
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class LocatorTime: IDocument, IPortableType {

    // Constructors /////////////////////////////////////////////////////////

    protected LocatorTime() {}
    
    public LocatorTime(Locator locator, DateTime time) {
      Locator = locator;
      Time = time;
    }


    // Properties ///////////////////////////////////////////////////////////

    private Locator _Locator;
    [SD]
    public Locator Locator {
      get {
        return _Locator;
      }
      protected set {
        // Rejecting null here makes the public constructor throw when no locator is given.
        ValidationUtils.ObjectHasContent(value, "Locator");
        _Locator = value;
      }
    }

    private DateTime _Time;
    [SD]
    public DateTime Time {
      get {
        return _Time;
      }
      protected set {
        _Time = value;
      }
    }

  }

}
