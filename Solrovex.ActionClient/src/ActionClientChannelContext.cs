/*
 * Bundles the ten services, configuration objects and method tables that an action-client channel
 * reuses across requests, all set once by the public constructor. Each value sits behind a public
 * getter and a protected setter that runs a ValidationUtils check before storing it, so the
 * constructor and any subclass go through the same checks. The constructor assigns through those
 * setters in parameter order, so a failing check on an early argument stops construction before
 * the later fields are set.
 */
namespace Solrovex.ActionClient
{
    using Solrovex.Kernel;
    using Solrovex.Kernel.Cloning;

    /// <summary>A collection of action-client channel information which may be reused on each request.</summary>
    public class ActionClientChannelContext
    {
        /// <summary>
        /// Every field starts as null!, so an instance made by the protected parameterless
        /// constructor returns null from each getter until a subclass assigns it through the
        /// setters.
        /// </summary>
        private Storehouse.IStorehouseProvider _StorehouseProvider = null!;
        private ActionProcessor.ActionProcessorConfiguration _ProcessorConfiguration = null!;
        /// <summary>
        /// From here on every field carries the Unclonable attribute; the storehouse provider and
        /// processor configuration above are the only two without it.
        /// </summary>
        [Unclonable]
        private UpdateRequestMethodInfos _UpdateRequestMethodInfos = null!;
        [Unclonable]
        private ProcessResponseMethodInfos _ProcessResponseMethodInfos = null!;
        [Unclonable]
        private ProcessLastFrameResponseMethodInfos _ProcessLastFrameResponseMethodInfos = null!;
        [Unclonable]
        private Crypto.ICryptoAlgorithmPool _CryptoAlgorithmPool = null!;
        [Unclonable]
        private CoreDocuments.ICoreAlgorithmPool _CoreAlgorithmPool = null!;
        [Unclonable]
        private RecipientAccessStatesManager _RecipientAccessStatesManager = null!;
        [Unclonable]
        private UpnResolutionLocker _UpnResolutionLocker = null!;
        [Unclonable]
        private ActionProcessor.IActionClientHost _ActionClientHost = null!;

        /// <summary>Initializes a new instance of the <see cref="ActionClientChannelContext"/> class.</summary>
        protected ActionClientChannelContext() { }

        /// <summary>Initializes a new instance of the <see cref="ActionClientChannelContext"/> class.</summary> 
        public ActionClientChannelContext(Storehouse.IStorehouseProvider storehouseProvider, ActionProcessor.ActionProcessorConfiguration processorConfiguration, UpdateRequestMethodInfos updateRequestMethodInfos, ProcessResponseMethodInfos processResponseMethodInfos, ProcessLastFrameResponseMethodInfos processLastFrameResponseMethodInfos, Crypto.ICryptoAlgorithmPool cryptoAlgorithmPool, CoreDocuments.ICoreAlgorithmPool coreAlgorithmPool, RecipientAccessStatesManager recipientAccessStatesManager, UpnResolutionLocker upnResolutionLocker, ActionProcessor.IActionClientHost actionClientHost)
        { 
            // Assignments go through the properties rather than the fields, so each argument
            // passes its setter's check before it is stored.
            StorehouseProvider = storehouseProvider;
            ProcessorConfiguration = processorConfiguration;
            this.UpdateRequestMethodInfos = updateRequestMethodInfos;
            this.ProcessResponseMethodInfos = processResponseMethodInfos;
            this.ProcessLastFrameResponseMethodInfos = processLastFrameResponseMethodInfos; 
            CryptoAlgorithmPool = cryptoAlgorithmPool;
            CoreAlgorithmPool = coreAlgorithmPool;
            this.RecipientAccessStatesManager = recipientAccessStatesManager;
            this.UpnResolutionLocker = upnResolutionLocker;
            // ActionClientHost is assigned last, so it is checked only after all nine earlier
            // arguments have passed their checks.
            ActionClientHost = actionClientHost; 
        }

        /// <summary>Gets the <see cref="Storehouse.IStorehouseProvider"/> in question.</summary>
        public Storehouse.IStorehouseProvider StorehouseProvider
        {
            get => _StorehouseProvider;

            // The setter is protected, so after construction only a subclass can replace the
            // provider; other code sees a read-only value.
            protected set
            {
                // The check runs before the store, so the field is written only after the value
                // has passed it.
                ValidationUtils.ObjectHasContent(value, "StorehouseProvider");
                _StorehouseProvider = value;
            }
        }

        /// <summary>Gets the <see cref="ActionProcessor.ActionProcessorConfiguration"/> in question.</summary>
        public ActionProcessor.ActionProcessorConfiguration ProcessorConfiguration
        {
            get => _ProcessorConfiguration;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ProcessorConfiguration");
                _ProcessorConfiguration = value;
            }
        }

        /// <summary>Gets the <see cref="UpdateRequestMethodInfos"/> in question.</summary>
        public UpdateRequestMethodInfos UpdateRequestMethodInfos
        {
            get => _UpdateRequestMethodInfos;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "UpdateRequestMethodInfos");
                _UpdateRequestMethodInfos = value;
            }
        }

        /// <summary>Gets the <see cref="ProcessResponseMethodInfos"/> in question.</summary>
        public ProcessResponseMethodInfos ProcessResponseMethodInfos
        {
            get => _ProcessResponseMethodInfos;

            protected set
            {
                // This is the only setter here that uses ListHasContent instead of
                // ObjectHasContent, because the value is a KernelSortedList collection rather than
                // a single object.
                ValidationUtils.ListHasContent(value, "ProcessResponseMethodInfos");
                _ProcessResponseMethodInfos = value;
            }
        }

        /// <summary>Gets the <see cref="ProcessLastFrameResponseMethodInfos"/> in question.</summary>
        public ProcessLastFrameResponseMethodInfos ProcessLastFrameResponseMethodInfos
        {
            get => _ProcessLastFrameResponseMethodInfos;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ProcessLastFrameResponseMethodInfos");
                _ProcessLastFrameResponseMethodInfos = value;
            }
        }

        /// <summary>Gets the <see cref="Crypto.ICryptoAlgorithmPool"/> in question.</summary>
        public Crypto.ICryptoAlgorithmPool CryptoAlgorithmPool
        {
            get => _CryptoAlgorithmPool;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "CryptoAlgorithmPool");
                _CryptoAlgorithmPool = value;
            }
        }

        /// <summary>Gets the <see cref="CoreDocuments.ICoreAlgorithmPool"/> in question.</summary>
        public CoreDocuments.ICoreAlgorithmPool CoreAlgorithmPool
        {
            get => _CoreAlgorithmPool;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "CoreAlgorithmPool");
                _CoreAlgorithmPool = value;
            }
        }

        /// <summary>Gets the <see cref="RecipientAccessStatesManager"/> in question.</summary>
        public RecipientAccessStatesManager RecipientAccessStatesManager
        {
            get => _RecipientAccessStatesManager;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "RecipientAccessStatesManager");
                _RecipientAccessStatesManager = value;
            }
        }

        /// <summary>Gets the <see cref="UpnResolutionLocker"/> in question.</summary>
        public UpnResolutionLocker UpnResolutionLocker
        {
            // Whoever receives this context shares this single locker, whose Starting throws
            // UpnResolutionInProgressException while a record for the same UPN fingerprint exists,
            // until Ended removes it; the locking works only because every caller uses the same
            // instance.
            get => _UpnResolutionLocker;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "UpnResolutionLocker");
                _UpnResolutionLocker = value;
            }
        }

        /// <summary>Gets the <see cref="ActionProcessor.IActionClientHost"/> in question.</summary>
        public ActionProcessor.IActionClientHost ActionClientHost
        {
            get => _ActionClientHost;

            // The host setter follows the same protected check-then-store pattern as the others; a
            // subclass that replaces the host after construction changes what every later reader
            // of this instance gets.
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ActionClientHost");
                _ActionClientHost = value;
            }
        }
    }
}
