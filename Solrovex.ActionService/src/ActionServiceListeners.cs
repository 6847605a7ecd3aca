using Solrovex.Kernel;

namespace Solrovex.ActionService
{
  /// <summary>
  /// The running listeners of the action service manager, keyed by their processing port.
  /// </summary>
  public class ActionServiceListeners : KernelSortedList<int, ActionServiceListener>
  {
    public ActionServiceListeners()
      : base(IntComparer.Instance) { }

    public override int GetKey(ActionServiceListener item)
    {
      ValidationUtils.ObjectHasContent(item, nameof(item));
      return item.ProcessingPort;
    }

    /// <summary>
    /// True when every listener has bound and listens on its port.
    /// </summary>
    public bool AreAllListening()
    {
      foreach (ActionServiceListener listener in this)
      {
        if (!listener.IsListening) return false;
      }
      return true;
    }
  }
}
