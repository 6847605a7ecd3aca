/*
 * Plain list of LogRecordField entries with no behaviour of its own.
 */
namespace Solrovex.Kernel {
  public class LogRecordFields: KernelList<LogRecordField> {

    public LogRecordFields() {}
  }
}
