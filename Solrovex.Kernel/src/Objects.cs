/*
 * Plain list of arbitrary objects with no behaviour of its own.
 */
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel {
  public class Objects: KernelList<object> {

    public Objects() {}

  }

}
