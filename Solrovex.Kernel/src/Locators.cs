/*
 * Keyed collection in which each locator is its own key, so equal byte values, as judged by
 * LocatorComparer, can appear only once.
 */
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: Locators
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class Locators: KernelSortedList<Locator, Locator> {

    // Constructors /////////////////////////////////////////////////////////

    public Locators(): base(LocatorComparer.Instance) {}


    /// <summary>
    /// A null array is rejected; each locator then goes through Add, so a repeated value follows
    /// the list's duplicate-key handling.
    /// </summary>
    public Locators(params Locator[] locators): base(LocatorComparer.Instance) {
      ValidationUtils.ObjectHasContent(locators, "locators");

      foreach (Locator locator in locators) {
        Add(locator);
      }
    }


    // Methods //////////////////////////////////////////////////////////////

    public override Locator GetKey(Locator item) {
      ValidationUtils.ObjectHasContent(item, "item");
      return item;
    }


  }

}
