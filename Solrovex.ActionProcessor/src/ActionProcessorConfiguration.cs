/*
 * Holds the settings an action processor reads: UPN resolver use and addresses, port forwarding,
 * the save folder name, communication sizes and timeouts, a parallel-request count, and the client
 * and service sub-configurations. Most setters validate their value before storing it and then
 * raise PropertyChanged through the NotifyPropertyChanged base. Validate adds one check that spans
 * two objects, tying the frame size to the service's traffic filter limit, and it runs from both
 * Serializing and Deserialized.
 */
using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    ///     Provides configuration values for an action processor.
    /// </summary>
    public class ActionProcessorConfiguration
        : NotifyPropertyChanged, IDocument
    {
        //
        // Construction
        //

        /// <summary>
        ///     Deserialization constructor.
        /// </summary>
        protected ActionProcessorConfiguration() { }


        /// <summary>
        ///     Creates the object.
        /// </summary>
        public ActionProcessorConfiguration(
            bool useUpnResolvers,
            bool forwardPorts,
            string rootSaveFolderName,
            ActionClientConfiguration actionClient,
            ActionServiceConfiguration actionService)
        {
            // Each assignment goes through its property setter, so validation runs in this order:
            // an empty folder name throws before ActionClient is set, and a null actionClient or
            // actionService throws. PeerIsOnline is not a constructor argument and keeps its
            // initializer value of true.
            UseUpnResolvers = useUpnResolvers;
            ForwardPorts = forwardPorts;
            RootSaveFolderName = rootSaveFolderName;
            ActionClient = actionClient;
            ActionService = actionService;
        }
                
        [Serialize]
        public bool PeerIsOnline
        {
            get { return _PeerIsOnline; }
            set
            {
                _PeerIsOnline = value;
                OnPropertyChanged(nameof(PeerIsOnline));
            }
        }

        [Serialize]
        public bool UseUpnResolvers
        {
            get { return _UseUpnResolvers; }
            set
            {
                _UseUpnResolvers = value;
                OnPropertyChanged(nameof(UseUpnResolvers));
            }
        }
        private bool _PeerIsOnline = true;
        private bool _UseUpnResolvers = true;


        [Serialize]
        public bool ForwardPorts
        {
            get { return _ForwardPorts; }
            set
            {
                _ForwardPorts = value;
                OnPropertyChanged(nameof(ForwardPorts));
            }
        }
        private bool _ForwardPorts = true;
        

        /// <summary>
        ///     Gets or sets part of the root folder to save storehouse data.
        /// </summary>
        [Serialize]
        public string RootSaveFolderName
        {
            get { return _RootSaveFolderName; }
            set
            {
                // Rejects text without content on every set; the backing field is left unset only
                // until the first successful assignment.
                ValidationUtils.TextHasContent(value, nameof(RootSaveFolderName));

                _RootSaveFolderName = value;
                OnPropertyChanged(nameof(RootSaveFolderName));
            }
        }
        private string _RootSaveFolderName;

        
        [Serialize]
        public UpnResolverAddresses UpnResolverAddresses
        {
            get { return _UpnResolverAddresses; }
            set { _UpnResolverAddresses = value; }
        }
        private UpnResolverAddresses _UpnResolverAddresses = new UpnResolverAddresses();

        /// <summary>
        /// The attribute marks this value as not required in deserialized data, and the initializer
        /// of 200000 applies whenever it is not set.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public int LargeCommunicationCacheSize
        {
            get { return _LargeCommunicationCacheSize; }
            set
            {
                // The allowed range runs from 0 to 16 * 1024 * 1024, that is 16,777,216, so a
                // cache size of zero is accepted.
                ValidationUtils.Integer(value, 0, 16 * 1024 * 1024, nameof(LargeCommunicationCacheSize));

                _LargeCommunicationCacheSize = value;
                OnPropertyChanged(nameof(LargeCommunicationCacheSize));
            }
        }
        private int _LargeCommunicationCacheSize = 200000; // 200 KB


        /// <summary>
        /// Gets or sets the maximum amount of time an action client has to transfer a hunk of data.
        /// </summary>
        [Serialize]
        public int CommunicationTimeoutPerBlob
        {
            get { return _CommunicationTimeoutPerBlob; }
            set
            {
                ValidationUtils.Integer(value, 1, int.MaxValue, nameof(CommunicationTimeoutPerBlob));

                _CommunicationTimeoutPerBlob = value;
                OnPropertyChanged(nameof(CommunicationTimeoutPerBlob));
            }
        }
        private int _CommunicationTimeoutPerBlob = 30; // seconds


        /// <summary>
        /// Gets or sets the maximum size of the data within a frame being uploaded or downloaded.
        /// </summary>
        [Serialize]
        public int CommunicationFrameSizeMax
        {
            get { return _CommunicationFrameSizeMax; }
            set
            {
                // Only the lower bound is checked here; the upper bound depends on ActionService
                // and is checked in Validate.
                ValidationUtils.Integer(value, 1, int.MaxValue, nameof(CommunicationFrameSizeMax));

                _CommunicationFrameSizeMax = value;
                OnPropertyChanged(nameof(CommunicationFrameSizeMax));
            }
        }
        private int _CommunicationFrameSizeMax = 1 * 1024 * 1024; // 1 MiB

        [Serialize]
        public int ParallelRequestsMax
        {
            get { return _ParallelRequestsMax; }
            set
            {
                _ParallelRequestsMax = value;
                OnPropertyChanged(nameof(ParallelRequestsMax));
            }
        }
        private int _ParallelRequestsMax = 10;

        [Serialize]
        public ActionClientConfiguration ActionClient
        {
            get { return _ActionClient; }
            protected set
            {
                // The setter is protected, so from outside the class these sub-configurations are
                // set only through the constructor, and null is rejected either way.
                ValidationUtils.ObjectHasContent(value, nameof(ActionClient));

                _ActionClient = value;
            }
        }
        private ActionClientConfiguration _ActionClient;

        [Serialize]
        public ActionServiceConfiguration ActionService
        {
            get { return _ActionService; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionService));

                _ActionService = value;
            }
        }
        private ActionServiceConfiguration _ActionService;


        /// <summary>
        /// The checked conversion to ulong throws OverflowException for a negative frame size
        /// instead of wrapping it to a huge value. The size must then lie between 1 and the
        /// service's KnownPeerProcessableSizeMax; for example, with a limit of 524,288 the default
        /// of 1,048,576 fails. ActionService must be set when this runs. Derived classes may
        /// override it.
        /// </summary>
        protected virtual void Validate()
        {
            ValidationUtils.Integer(checked((ulong)CommunicationFrameSizeMax), 1, ActionService.TrafficFilterConfiguration.KnownPeerProcessableSizeMax, nameof(CommunicationFrameSizeMax));
        }


        /// <summary>
        /// Serializing and Deserialized both only call Validate, so the frame-size rule is checked
        /// on each side of a round trip.
        /// </summary>
        protected virtual void Serializing()
        {
            Validate();
        }

        protected virtual void Deserialized()
        {
            Validate();
        }
    }
}
