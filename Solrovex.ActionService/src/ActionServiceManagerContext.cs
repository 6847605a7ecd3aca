using Solrovex.ActionProcessor;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
  /// <summary>
  /// The ActionServiceManager copies this object with Cloner.Deep; the members marked [Unclonable]
  /// are not deep-copied.
  /// </summary>
  public class ActionServiceManagerContext
  {
    private IStorehouseProvider _StorehouseProvider;
    private ActionProcessorConfiguration _ProcessorConfiguration;
    private ActionServiceListenerConfigurations _ActionServices;
    /// <summary>
    /// Each of these members is marked [Unclonable], so the deep clone made by the manager does not
    /// copy it.
    /// </summary>
    [Unclonable]
    private Strings _ActionServiceTypeNames;
    [Unclonable]
    private IActionServiceHost _ActionServiceHost;
    [Unclonable]
    private IActionClientManager _ActionClientManager;

    protected ActionServiceManagerContext() { }

    /// <param name="storehouseProvider">Must not be null.</param>
    /// <param name="processorConfiguration">Must not be null.</param>
    /// <param name="actionServices">
    /// Must have at least one item.
    /// </param>
    /// <param name="actionServiceTypeNames">Must not be null.</param>
    public ActionServiceManagerContext(
      IStorehouseProvider storehouseProvider,
      ActionProcessorConfiguration processorConfiguration,
      ActionServiceListenerConfigurations actionServices,
      Strings actionServiceTypeNames,
      IActionServiceHost actionServiceHost,
      IActionClientManager actionClientManager)
    {
      // Each setter validates its value, so the constructor throws on the first missing argument,
      // in this order.
      StorehouseProvider = storehouseProvider;
      ProcessorConfiguration = processorConfiguration;
      ActionServices = actionServices;
      ActionServiceTypeNames = actionServiceTypeNames;
      ActionServiceHost = actionServiceHost;
      ActionClientManager = actionClientManager;
    }

    /// <summary>
    /// A storehouseProvider object is responsible for providing back
    /// a storehouse on demand when a thread asks to open one.
    /// </summary>
    public IStorehouseProvider StorehouseProvider
    {
      get { return _StorehouseProvider; }
      protected set
      {
        ValidationUtils.ObjectHasContent(value, nameof(StorehouseProvider));
        _StorehouseProvider = value;
      }
    }

    public ActionProcessorConfiguration ProcessorConfiguration
    {
      get { return _ProcessorConfiguration; }
      protected set
      {
        ValidationUtils.ObjectHasContent(value, nameof(ProcessorConfiguration));
        _ProcessorConfiguration = value;
      }
    }

    /// <summary>
    /// The action services configured for this action service manager. This is a list of
    /// action services, which are simply action (service) listener configurations.
    /// </summary>
    public ActionServiceListenerConfigurations ActionServices
    {
      get { return _ActionServices; }
      protected set
      {
        // An empty list is rejected, so every manager has at least one configured listener.
        ValidationUtils.ListHasContent(value, nameof(ActionServices));
        _ActionServices = value;
      }
    }

    public Strings ActionServiceTypeNames
    {
      get { return _ActionServiceTypeNames; }
      protected set
      {
        ValidationUtils.ObjectHasContent(value, nameof(ActionServiceTypeNames));
        _ActionServiceTypeNames = value;
      }
    }

    public IActionServiceHost ActionServiceHost
    {
      get { return _ActionServiceHost; }
      protected set
      {
        ValidationUtils.ObjectHasContent(value, nameof(ActionServiceHost));
        _ActionServiceHost = value;
      }
    }

    public IActionClientManager ActionClientManager
    {
      get { return _ActionClientManager; }
      protected set
      {
        ValidationUtils.ObjectHasContent(value, nameof(ActionClientManager));
        _ActionClientManager = value;
      }
    }
  }
}
