using System.Runtime.CompilerServices;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: NamespaceDoc
   * Role:
   *   This class is used to have an empty Doxygen documentation page describing
   *   a namespace.
   * Notes:
   *   
   ****************************************************************************/
  internal class NamespaceDoc {
  }

}
