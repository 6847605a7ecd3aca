using Solrovex.Kernel;

namespace Solrovex.ActionService
{
  /// <summary>
  /// A sorted list of <code>ActionServiceListenerWorker</code> objects keyed by their instance id.
  /// </summary>
  public class ActionServiceListenerWorkers : KernelSortedList<long, ActionServiceListenerWorker>
  {
    public ActionServiceListenerWorkers()
      : base(Int64Comparer.Instance) { }

    /// <summary>
    /// The key is the worker's instance id; a null item is rejected.
    /// </summary>
    public override long GetKey(ActionServiceListenerWorker item)
    {
      ValidationUtils.ObjectHasContent(item, nameof(item));
      return item.InstanceId;
    }
  }
}
