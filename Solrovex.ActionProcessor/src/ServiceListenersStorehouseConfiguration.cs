/*
 * Storehouse configuration that holds and serializes the collection of action service listener
 * configurations. The constructor passes the collection to its setter, which checks it with
 * ListHasContent before storing it.
 */
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class ServiceListenersStorehouseConfiguration : StorehouseConfiguration
{
    private ActionServiceListenerConfigurations _ActionServiceListeners;



    protected ServiceListenersStorehouseConfiguration() { }
    public ServiceListenersStorehouseConfiguration(ActionServiceListenerConfigurations actionServiceListeners)
    {
        ActionServiceListeners = actionServiceListeners;
    }



    [Serialize]
    public ActionServiceListenerConfigurations ActionServiceListeners
    {
        get => _ActionServiceListeners;
        protected set
        {
            ValidationUtils.ListHasContent(value, nameof(ActionServiceListeners));
            _ActionServiceListeners = value;
        }
    }
}
