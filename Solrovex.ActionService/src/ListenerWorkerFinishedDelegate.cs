/*
 * Callback type matching the listener's handler that drops a finished worker by its instance id.
 */
namespace Solrovex.ActionService
  {
  public delegate void ListenerWorkerFinishedDelegate(long instanceId);
  }
