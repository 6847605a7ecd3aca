using System.Net.Sockets;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;

namespace Solrovex.ActionService
{
    /// <summary>
    /// One accepted connection: the listener's context, the connection's socket and the initiator's
    /// IP address. The worker deep-copies it; the socket is shared, not copied.
    /// </summary>
    public class ActionServiceListenerWorkerContext
    {
        private ActionServiceListenerContext _ListenerContext;
        /// <summary>
        /// Every copy holds the same socket, so closing it through one copy closes the connection
        /// for all of them.
        /// </summary>
        [Unclonable]
        private Socket _RequestSocket;
        private byte[] _InitiatorIpAddress;

        protected ActionServiceListenerWorkerContext() { }

        public ActionServiceListenerWorkerContext(ActionServiceListenerContext listenerContext, Socket requestSocket, byte[] initiatorIpAddress)
        {
            ListenerContext = listenerContext;
            RequestSocket = requestSocket;
            InitiatorIpAddress = initiatorIpAddress;
        }

        public ActionServiceListenerContext ListenerContext
        {
            get { return _ListenerContext; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(ListenerContext)); _ListenerContext = value; }
        }

        public Socket RequestSocket
        {
            get { return _RequestSocket; }
            protected set { ValidationUtils.ObjectHasContent(value, nameof(RequestSocket)); _RequestSocket = value; }
        }

        public byte[] InitiatorIpAddress
        {
            get { return _InitiatorIpAddress; }
            // Checked as an array, not as an object. Because the field is not marked [Unclonable],
            // each copy of the context gets its own array.
            protected set { ValidationUtils.ArrayHasContent(value, nameof(InitiatorIpAddress)); _InitiatorIpAddress = value; }
        }
    }
}
