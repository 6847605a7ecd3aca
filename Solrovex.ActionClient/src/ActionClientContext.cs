namespace Solrovex.ActionClient
{
    using Solrovex.Kernel;
    using Solrovex.Kernel.Cloning;
    using Solrovex.Serialization;

    /// <summary>A collection of action-client information to check for activated actions.</summary>
    public class ActionResponseContext
    {
        private ActionClientContext _ClientContext = null!; 

        /// <summary>Initializes a new instance of the <see cref="ActionResponseContext"/> class.</summary>
        protected ActionResponseContext() { } 

        /// <summary>Initializes a new instance of the <see cref="ActionResponseContext"/> class.</summary>
        public ActionResponseContext(ActionClientContext clientContext)
        { 
            ClientContext = clientContext; 
        }

        /// <summary>Gets the <see cref="ActionClientContext"/> in question.</summary>
        public ActionClientContext ClientContext
        {
            get => _ClientContext;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ClientContext"); 
                _ClientContext = value;
            }
        }
    }

    /// <summary>A collection of action-client information to check for activated actions.</summary>
    public class ActionClientContext 
    {
        private Storehouse.IStorehouseProvider _StorehouseProvider = null!;
        private ActionProcessor.ActionProcessorConfiguration _ProcessorConfiguration = null!;
        private ISerializer _Serializer = null!;
        private ActionProcessor.ActionRequest _ActionRequest = null!;
        private ActionProcessor.ActionClientProgress _ActionProgress = null!;
        private PeerDocuments.Tally _Tally = null!;
        private CoreDocuments.Upn _RemoteUpn = null!;
        private byte[] _RemoteIpAddress = null!;
        private byte[] _ResponseEncryptionKey = null!;
        /// <summary>
        /// The host, the transaction and the update context are marked unclonable, so cloning does
        /// not copy them.
        /// </summary>
        [Unclonable]
        private ActionProcessor.IActionClientHost _ActionClientHost = null!;
        [Unclonable]
        private Storehouse.IStorehouseTransaction _Transaction = null!;
        [Unclonable]
        private ActionProcessor.UpdateActionRequestContext _UpdateRequestContext = null!;

        /// <summary>Initializes a new instance of the <see cref="ActionClientContext"/> class.</summary>
        protected ActionClientContext() { }

        /// <summary>Initializes a new instance of the <see cref="ActionClientContext"/> class.</summary>
        public ActionClientContext(Storehouse.IStorehouseProvider storehouseProvider, ActionProcessor.ActionProcessorConfiguration processorConfiguration, Serialization.ISerializer serializer, ActionProcessor.ActionRequest actionRequest, ActionProcessor.ActionClientProgress actionProgress, PeerDocuments.Tally tally, CoreDocuments.Upn remoteUpn, byte[] remoteIpAddress, byte[] responseEncryptionKey, ActionProcessor.IActionClientHost actionClientHost)
        {
            // A null tally is allowed only for an AnonymousActionRequest, because the Tally setter
            // performs no null check. This test must come before the assignments so an invalid
            // combination fails before any state is set.
            if ((tally == null) && (!(actionRequest is ActionProcessor.AnonymousActionRequest)))
            {
                throw new ValidationException($"The tally of the recipient of the action request which is being processed may be null only if the action request is derived from \"{typeof(ActionProcessor.AnonymousActionRequest)}\".");
            }

            // Each setter validates its own value, so construction stops at the first null or
            // empty argument and later values are never assigned.
            StorehouseProvider = storehouseProvider;
            ProcessorConfiguration = processorConfiguration;
            Serializer = serializer;
            ActionRequest = actionRequest;
            ActionProgress = actionProgress;
            Tally = tally;
            RemoteUpn = remoteUpn;
            RemoteIpAddress = remoteIpAddress; 
            ResponseEncryptionKey = responseEncryptionKey; 
            ActionClientHost = actionClientHost; 
        }

        /// <summary>Gets the <see cref="Storehouse.IStorehouseProvider"/> in question.</summary>
        public Storehouse.IStorehouseProvider StorehouseProvider
        {
            get => _StorehouseProvider;

            protected set
            {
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

        /// <summary>Gets a <see cref="ISerializer"/> which may be used to perform serialization or deserialization.</summary>
        public ISerializer Serializer
        {
            get => _Serializer;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "Serializer");
                _Serializer = value;
            }
        }

        /// <summary>Gets the <see cref="ActionProcessor.ActionRequest"/> in question.</summary>
        public ActionProcessor.ActionRequest ActionRequest
        {
            get => _ActionRequest;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ActionRequest");
                _ActionRequest = value;
            }
        }

        /// <summary>Gets the <see cref="ActionProcessor.ActionClientProgress"/> of the <see cref="ActionRequest"/> in question.</summary>
        public ActionProcessor.ActionClientProgress ActionProgress
        { 
            get => _ActionProgress;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ActionProgress");
                _ActionProgress = value;
            }
        }

        /// <summary>Gets the <see cref="PeerDocuments.Tally"/> (if there is one) of the recipient of the <see cref="ActionProcessor.ActionResponse"/> in question.</summary>
        public PeerDocuments.Tally Tally
        { 
            get => _Tally;
            // No validation here; null is legitimate for anonymous requests, as enforced by the
            // constructor.
            protected set => _Tally = value; 
        }

        /// <summary>Gets the <see cref="CoreDocuments.Upn"/> of the remote peer causing the <see cref="ActionProcessor.ActionResponse"/> in question to be processed.</summary>
        public CoreDocuments.Upn RemoteUpn
        {
            get => _RemoteUpn;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "RemoteUpn");
                _RemoteUpn = value;
            }
        }

        /// <summary>Gets the IP address of the remote peer causing the <see cref="ActionProcessor.ActionResponse"/> in question to be processed.</summary>
        public byte[] RemoteIpAddress
        {
            get => _RemoteIpAddress;
            // Unvalidated, so this may be null or empty.
            protected set => _RemoteIpAddress = value;
        }

        /// <summary>Gets the decryption key for processing the <see cref="ActionProcessor.ActionResponse"/> in question.</summary>
        public byte[] ResponseEncryptionKey
        {
            get => _ResponseEncryptionKey;

            protected set
            {
                // The key must be non-empty, and the array is stored as given.
                ValidationUtils.ArrayHasContent(value, "ResponseEncryptionKey");
                _ResponseEncryptionKey = value;
            }
        }

        /// <summary>Gets the <see cref="ActionProcessor.IActionClientHost"/> in question.</summary>
        public ActionProcessor.IActionClientHost ActionClientHost
        {
            get => _ActionClientHost;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ActionClientHost");
                _ActionClientHost = value;
            }
        }

        /// <summary>Gets or sets the <see cref="Storehouse.IStorehouseTransaction"/> (if any) in use by the processor.</summary>
        public Storehouse.IStorehouseTransaction Transaction
        {
            get => _Transaction;
            // Public and unvalidated; the processor may set or clear it after construction.
            set => _Transaction = value;
        }

        /// <summary>Gets or sets the <see cref="ActionProcessor.UpdateActionRequestContext"/> (if any) to use for the <see cref="ActionProcessor.ActionRequest"/> being processed.</summary>
        public ActionProcessor.UpdateActionRequestContext UpdateRequestContext
        {
            get => _UpdateRequestContext;
            set => _UpdateRequestContext = value;
        }
    }
}
