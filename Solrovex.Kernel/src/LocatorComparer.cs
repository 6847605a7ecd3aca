/*
 * Single shared comparer that lets keyed collections hash, compare for equality and order Locator
 * keys. Each call is forwarded to the Locator's own GetHashCode, Equals or Compare.
 */
using System;

namespace Solrovex.Kernel {
  public class LocatorComparer: IItemEqualityComparer<Locator> {

    // Singleton ////////////////////////////////////////////////////////////

    private static readonly LocatorComparer _Instance = new LocatorComparer();
    public static LocatorComparer Instance {
      get {
        return _Instance;
      }
    }


    // Methods //////////////////////////////////////////////////////////////

    public int GetHashCode(Locator locator) {
      ValidationUtils.ObjectHasContent(locator, "locator");
      return locator.GetHashCode();
    }


    /// <summary>
    /// Only the first argument is null-checked here; the second is passed to Locator.Equals as it
    /// is.
    /// </summary>
    public bool Equals(Locator locator1, Locator locator2) {
      ValidationUtils.ObjectHasContent(locator1, "locator1");
      return locator1.Equals(locator2);
    }


    public int Compare(Locator locator1, Locator locator2) {
      ValidationUtils.ObjectHasContent(locator1, "locator1");
      return locator1.Compare(locator2);
    }

  }

}
