using Solrovex.ActionProcessor;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
    /// <summary>
    /// Everything one listener needs. The listener deep-copies it with Cloner.Deep; the members marked
    /// [Unclonable] are shared: the manager's vaults (cleared by the manager when it stops), the host
    /// and the client manager.
    /// </summary>
    public class ActionServiceListenerContext
    {
        private IStorehouseProvider _StorehouseProvider;
        private ActionProcessorConfiguration _ProcessorConfiguration;
        private ActionServiceListenerConfiguration _Configuration;
        /// <summary>
        /// Shared rather than copied, so every listener's copy sees the same vaults. The manager's
        /// clearing on stop therefore reaches all of them.
        /// </summary>
        [Unclonable]
        private ActionServiceVaults _ActionServiceVaults;
        private ProcessRequestMethodInfos _ProcessRequestMethodInfos;
        [Unclonable]
        private IActionServiceHost _ActionServiceHost;
        [Unclonable]
        private IActionClientManager _ActionClientManager;

        /// <summary>
        /// Leaves every member null and bypasses the setters' checks. Only derived classes can call
        /// it.
        /// </summary>
        protected ActionServiceListenerContext() { }

        /// <summary>
        /// Each setter runs ValidationUtils.ObjectHasContent before storing. If an argument is
        /// rejected, construction stops there, and the members assigned before it are already set.
        /// </summary>
        public ActionServiceListenerContext(
          IStorehouseProvider storehouseProvider,
          ActionProcessorConfiguration processorConfiguration,
          ActionServiceListenerConfiguration configuration,
          ActionServiceVaults actionServiceVaults,
          ProcessRequestMethodInfos processRequestMethodInfos,
          IActionServiceHost actionServiceHost,
          IActionClientManager actionClientManager)
        {
            StorehouseProvider = storehouseProvider;
            ProcessorConfiguration = processorConfiguration;
            Configuration = configuration;
            ActionServiceVaults = actionServiceVaults;
            ProcessRequestMethodInfos = processRequestMethodInfos;
            ActionServiceHost = actionServiceHost;
            ActionClientManager = actionClientManager;
        }

        public IStorehouseProvider StorehouseProvider
        {
            get { return _StorehouseProvider; }
            // The setters are protected, so after construction a member can change only through a
            // derived class. Every such change goes through the same check.
            protected set { ValidationUtils.ObjectHasContent(value, nameof(StorehouseProvider)); _StorehouseProvider = value; }
        }

        public ActionProcessorConfiguration ProcessorConfiguration
        {
            get { return _ProcessorConfiguration; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(ProcessorConfiguration)); _ProcessorConfiguration = value; }
        }

        public ActionServiceListenerConfiguration Configuration
        {
            get { return _Configuration; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(Configuration)); _Configuration = value; }
        }

        public ActionServiceVaults ActionServiceVaults
        {
            get { return _ActionServiceVaults; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(ActionServiceVaults)); _ActionServiceVaults = value; }
        }

        public ProcessRequestMethodInfos ProcessRequestMethodInfos
        {
            get { return _ProcessRequestMethodInfos; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(ProcessRequestMethodInfos)); _ProcessRequestMethodInfos = value; }
        }

        public IActionServiceHost ActionServiceHost
        {
            get { return _ActionServiceHost; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(ActionServiceHost)); _ActionServiceHost = value; }
        }

        public IActionClientManager ActionClientManager
        {
            get { return _ActionClientManager; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(ActionClientManager)); _ActionClientManager = value; }
        }
    }
}
