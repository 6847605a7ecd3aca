/*
 * Gathers the dependencies and per-request state used while processing an action. The constructor
 * supplies storage provider, transaction, processor and listener configuration, serializer, vault,
 * recipient UPN, port, host and client manager. Most of these go through protected setters that
 * validate via ValidationUtils. A second group of members has public setters with no checks:
 * ActionProcessedBefore, RemoteUpnFingerprint, InitiatorAccountContext and IsFirstFrame. Callers
 * update that group as processing proceeds.
 */
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
    public class ActionServiceContext
    {
        /// <summary>
        /// Leaves every dependency unset; only the field initialisers apply: ActionProcessedBefore
        /// false, IsFirstFrame true and an empty Locators collection.
        /// </summary>
        protected ActionServiceContext()
        {
        }

        public ActionServiceContext(IStorehouseProvider storehouseProvider, ActionProcessorConfiguration processorConfiguration, 
            ActionServiceListenerConfiguration listenerConfiguration, byte[] initiatorIpAddress, ISerializer serializer, Vault vault, 
            Upn recipientUpn, ushort processingPort, IStorehouseTransaction transaction, IActionServiceHost actionServiceHost, 
            IActionClientManager actionClientManager)
        {
            // Each assignment runs its setter's validation, so the first failing argument,
            // starting with the provider, throws from the constructor.
            StorehouseProvider = storehouseProvider;
            ProcessorConfiguration = processorConfiguration;
            ListenerConfiguration = listenerConfiguration;
            // The only constructor argument stored without validation; the array reference is kept
            // as is, so later changes by the caller are visible here.
            InitiatorIpAddress = initiatorIpAddress;
            Serializer = serializer;
            Vault = vault;
            RecipientUpn = recipientUpn;
            ProcessingPort = processingPort;
            Transaction = transaction;
            ActionServiceHost = actionServiceHost;
            ActionClientManager = actionClientManager;
        }

        #region Properties

        public IStorehouseProvider StorehouseProvider
        {
            get { return _StorehouseProvider; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(StorehouseProvider));
                _StorehouseProvider = value;
            }
        }
        private IStorehouseProvider _StorehouseProvider;

        public ActionProcessorConfiguration ProcessorConfiguration
        {
            get { return _ProcessorConfiguration; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ProcessorConfiguration));
                _ProcessorConfiguration = value;
            }
        }
        private ActionProcessorConfiguration _ProcessorConfiguration;

        public ActionServiceListenerConfiguration ListenerConfiguration
        {
            get { return _ListenerConfiguration; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ListenerConfiguration));
                _ListenerConfiguration = value;
            }
        }
        private ActionServiceListenerConfiguration _ListenerConfiguration;

        public byte[] InitiatorIpAddress
        {
            get { return _InitiatorIpAddress; }
            protected set { _InitiatorIpAddress = value; }
        }
        private byte[] _InitiatorIpAddress;

        public ISerializer Serializer
        {
            get { return _Serializer; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Serializer));
                _Serializer = value;
            }
        }
        private ISerializer _Serializer;

        public Vault Vault
        {
            get { return _Vault; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Vault));
                _Vault = value;
            }
        }
        private Vault _Vault;

        public Upn RecipientUpn
        {
            get { return _RecipientUpn; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(RecipientUpn));
                _RecipientUpn = value;
            }
        }
        private Upn _RecipientUpn;

        public ushort ProcessingPort
        {
            get { return _ProcessingPort; }
            protected set
            {
                // ushort already caps the value at 65535, so this range check in effect rejects
                // only 0.
                ValidationUtils.Integer(value, 1, 65535, nameof(ProcessingPort));
                _ProcessingPort = value;
            }
        }
        private ushort _ProcessingPort;

        public IStorehouseTransaction Transaction
        {
            get { return _Transaction; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Transaction));
                _Transaction = value;
            }
        }
        /// <summary>
        /// Marked with the [Unclonable] attribute from Solrovex.Kernel.Cloning, as are the host and
        /// client manager fields below.
        /// </summary>
        [Unclonable]
        private IStorehouseTransaction _Transaction;

        public IActionServiceHost ActionServiceHost
        {
            get { return _ActionServiceHost; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionServiceHost));
                _ActionServiceHost = value;
            }
        }
        [Unclonable]
        private IActionServiceHost _ActionServiceHost;

        public IActionClientManager ActionClientManager
        {
            get { return _ActionClientManager; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionClientManager));
                _ActionClientManager = value;
            }
        }
        [Unclonable]
        private IActionClientManager _ActionClientManager;

        /// <summary>
        /// Starts false and is only changed by callers through the public setter.
        /// </summary>
        public bool ActionProcessedBefore
        {
            get { return _ActionProcessedBefore; }
            set { _ActionProcessedBefore = value; }
        }
        private bool _ActionProcessedBefore = false;

        /// <summary>
        /// Unvalidated and null until a caller assigns it.
        /// </summary>
        public Locator RemoteUpnFingerprint
        {
            get { return _RemoteUpnFingerprint; }
            set { _RemoteUpnFingerprint = value; }
        }
        private Locator _RemoteUpnFingerprint;

        /// <summary>
        /// Separate from ActionRequestWithInitiatorContext.InitiatorAccountContext; no validation,
        /// so it may stay null.
        /// </summary>
        public ActionAccountContext InitiatorAccountContext
        {
            get { return _InitiatorAccountContext; }
            set { _InitiatorAccountContext = value; }
        }
        private ActionAccountContext _InitiatorAccountContext;
        #endregion Properties

        #region Flow control managmement
        /// <summary>
        /// Starts true; callers are expected to clear it through the public setter.
        /// </summary>
        public bool IsFirstFrame
        {
            get { return _IsFirstFrame; }
            set { _IsFirstFrame = value; }
        }
        private bool _IsFirstFrame = true;

        /// <summary>
        /// Callers reach this collection through the getter, since the setter is protected.
        /// </summary>
        public Locators NotifyActionClientManagerAboutRequests
        {
            get { return _NotifyActionClientManagerAboutRequests; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(NotifyActionClientManagerAboutRequests));
                _NotifyActionClientManagerAboutRequests = value;
            }
        }
        /// <summary>
        /// The initialiser runs for both constructors, so the collection exists even when the
        /// protected constructor is used.
        /// </summary>
        private Locators _NotifyActionClientManagerAboutRequests = new Locators();
        #endregion Flow control managmement
    }
}
