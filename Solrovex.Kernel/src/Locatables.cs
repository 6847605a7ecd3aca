/*
 * Collection of ILocatable objects keyed by each object's InstanceLocator and compared through
 * LocatorComparer, so objects whose locators hold the same bytes share one key.
 */
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: Locatables
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class Locatables: KernelSortedList<Locator, ILocatable> {

    // Constructors /////////////////////////////////////////////////////////

    public Locatables(): base(LocatorComparer.Instance) {}


    // Methods //////////////////////////////////////////////////////////////

    public override Locator GetKey(ILocatable item) {
      // Every lookup and insert derives its key here, so null items are rejected at this point.
      ValidationUtils.ObjectHasContent(item, "item");
      return item.InstanceLocator;
    }


  }

}
