/*
 * Collection of LocatorTime entries keyed by their Locator under LocatorComparer, so it holds at
 * most one time per locator byte value.
 */
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: LocatorTimes
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class LocatorTimes: KernelSortedList<Locator, LocatorTime> {

    // Constructors /////////////////////////////////////////////////////////

    public LocatorTimes(): base(LocatorComparer.Instance) {}


    // Methods //////////////////////////////////////////////////////////////

    public override Locator GetKey(LocatorTime item) {
      // A null entry is rejected before its key is read.
      ValidationUtils.ObjectHasContent(item, "item");
      return item.Locator;
    }


  }

}
