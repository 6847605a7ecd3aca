/*
 * Sends and receives length-prefixed messages over TCP, with header building and body encoding
 * handed to an ICommunicationFrameAlg instance. Sending encodes the message, builds a header from
 * the encoded body and writes the header and then the body, each under a socket timeout scaled
 * from the per-blob setting by the data size. Receiving waits until a full header is buffered,
 * takes the body length from the header's first four bytes, checks it against the frame size
 * limit, reads the body in chunks and decodes it. WaitHeader and WaitBody share one chronometer
 * that WaitHeader starts, so they must be called in that order. SendRequestAndReceiveResponse
 * chains connect, send, receive and close for a single request.
 */
using System;
using System.Net.Sockets;

using Solrovex.Kernel;

namespace Solrovex.Networking
{
    /// <summary>
    /// Instances hold only the configuration set at construction, and no method writes these
    /// fields. All per-message state lives in locals, the socket and the chronometer that is passed
    /// in.
    /// </summary>
    public class CommunicationFrame
    {
        /// <summary>
        /// Encodes and decodes bodies and builds headers; its HeaderSize fixes how many bytes
        /// WaitHeader expects.
        /// </summary>
        private ICommunicationFrameAlg _CommunicationFrameAlg;

        /// <summary>
        /// Seconds per blob; scaled by the data size to give both the socket timeouts and the
        /// polling deadlines.
        /// </summary>
        private int _CommunicationTimeoutPerBlob;

        /// <summary>
        /// Upper bound in bytes for the header plus the body of a received frame; WaitHeader
        /// subtracts the header size to get the body limit.
        /// </summary>
        private int _CommunicationFrameSizeMax;

        /// <summary>
        /// Assigns through the protected setters so each argument is validated; a null algorithm or
        /// a value below 1 throws before the object can be used.
        /// </summary>
        public CommunicationFrame(ICommunicationFrameAlg communicationFrameAlg, int communicationTimeoutPerBlob, int communicationFrameSizeMax)
        {
            // Set the fields.
            this.CommunicationFrameAlg = communicationFrameAlg;
            this.CommunicationTimeoutPerBlob = communicationTimeoutPerBlob;
            this.CommunicationFrameSizeMax = communicationFrameSizeMax;
        }

        /// <summary>
        /// Validated.
        /// </summary>
        public ICommunicationFrameAlg CommunicationFrameAlg
        {
            get
            {
                // Return.
                return this._CommunicationFrameAlg;
            }
            protected set
            {
                // Validate.
                ValidationUtils.ObjectHasContent(value, "CommunicationFrameAlg");

                // Set.
                this._CommunicationFrameAlg = value;
            }
        }

        /// <summary>
        /// Validated.
        /// </summary>
        public int CommunicationTimeoutPerBlob
        {
            get
            {
                // Return.
                return this._CommunicationTimeoutPerBlob;
            }
            protected set
            {
                // Validate.
                ValidationUtils.Integer(value, 1, Int32.MaxValue, "CommunicationTimeoutPerBlob");

                // Set.
                this._CommunicationTimeoutPerBlob = value;
            }
        }

        /// <summary>
        /// Validated.
        /// </summary>
        public int CommunicationFrameSizeMax
        {
            get
            {
                // Return.
                return this._CommunicationFrameSizeMax;
            }
            protected set
            {
                // Validate.
                ValidationUtils.Integer(value, 1, Int32.MaxValue, "CommunicationFrameSizeMax");

                // Set.
                this._CommunicationFrameSizeMax = value;
            }
        }

        /// <summary>
        /// Blocks until the whole header is buffered, reads it and returns the body length it
        /// declares. It starts the chronometer that WaitBody keeps using, so it must run first on
        /// the same chronometer.
        /// </summary>
        protected int WaitHeader(Socket socket, Chronometer chrono)
        {
            // Get the size of the header.
            var headerSize = this.CommunicationFrameAlg.HeaderSize;

            // Check the number of bytes to read.
            if (headerSize <= 0)
            {
                // No data must be read.
                return 0;
            }

            // Validate the arguments.
            ValidationUtils.ObjectHasContent(socket, "socket");
            ValidationUtils.ObjectHasContent(chrono, "chrono");

            // Initialize the timeout.
            var communicationTimeout = NetworkingUtils.GetCommunicationTimeoutPerData(this.CommunicationTimeoutPerBlob);
            // Uses the timeout for the default data size of 1; the same value bounds the polling
            // loop below.
            socket.ReceiveTimeout = TimeUtils.SecondsToMilli(communicationTimeout);
            socket.SendTimeout = socket.ReceiveTimeout;

            // Get the header.
            chrono.Start();
            var headerSizeReceived = 0;
            // Peeks without consuming: Available counts every buffered byte, body included, so a
            // 4-byte header with 10 bytes queued ends the loop with 10. Poll waits up to one
            // second; readable with nothing buffered means the peer closed, and the loop stops
            // early.
            while (!chrono.PassedSeconds(communicationTimeout) && (headerSizeReceived < headerSize))
            {
                // Check if the peer is not listening, or is too busy.
                if (socket.Poll(1000000, SelectMode.SelectRead) && (socket.Available <= 0))
                {
                    // Stop the loop.
                    break;
                }

                // Get the number of bytes in the pipe.
                headerSizeReceived = socket.Available;
            }
            // Both a closed peer and an expired deadline end up here when the header is not fully
            // buffered.
            if (headerSizeReceived < headerSize)
            {
                // Throw an exception.
                throw new ValidationException(String.Format(
                    "Failed to read a response from the network. " +
                    "Ask the remote peer if he / she sees an error in the application's log. " +
                    "Make sure that you and your contacts are using the newest version of the application.\n\n" +
                    "The size of the received header is {0} instead of the expected size {1}. " +
                    "Increasing the communication timeout (per blob, per frame) to more than {2} seconds might solve " +
                    "this problem if it occurs regularly (but not always).",
                    headerSizeReceived, headerSize, this.CommunicationTimeoutPerBlob));
            }
            var header = new Byte[headerSize];
            // Available was at least headerSize, so this single Receive fills the header; the
            // remaining bytes stay buffered for WaitBody.
            socket.Receive(header, 0, headerSize, SocketFlags.None);

            // Get the size of the body.
            var headerIndex = 0;
            // The body length is the first four header bytes, read as an Int32 in the machine's
            // byte order by BitConverter; a header shorter than four bytes makes this call throw.
            var bodySize = BitConverter.ToInt32(header, headerIndex);
            if (bodySize <= 0)
            {
                // Throw an exception.
                throw new ValidationException("The size of the body of the communication frame must be greater than 0.");
            }
            // The limit covers the whole frame: with a 1048576-byte maximum and an 8-byte header,
            // the body may hold up to 1048568 bytes.
            if (bodySize > (this.CommunicationFrameSizeMax - headerSize))
            {
                // Throw an exception.
                throw new ValidationException(String.Format("The size ({0} bytes) of the body of the communication frame is bigger than the maximum allowed size ({1} bytes).", bodySize, this.CommunicationFrameSizeMax - headerSize));
            }
            headerIndex += 4;

            // Return.
            return bodySize;
        }

        /// <summary>
        /// Reads exactly bodySize bytes on WaitHeader's chronometer, so the deadline below is
        /// measured from the start of the header wait, not from this call.
        /// </summary>
        protected Byte[] WaitBody(Socket socket, Chronometer chrono, int bodySize)
        {
            // Validate.
            ValidationUtils.ObjectHasContent(socket, "socket");
            ValidationUtils.ObjectHasContent(chrono, "chrono");
            // A 0-byte body is rejected, so the 0 that WaitHeader returns for a header-less
            // algorithm throws here.
            ValidationUtils.Integer(bodySize, 1, Int32.MaxValue, "bodySize");

            // Get the body.
            var communicationTimeout = NetworkingUtils.GetCommunicationTimeoutPerData(this.CommunicationTimeoutPerBlob, bodySize);
            // The timeout grows with bodySize through the per-blob setting, so larger frames get
            // longer socket and loop bounds.
            socket.ReceiveTimeout = TimeUtils.SecondsToMilli(communicationTimeout);
            socket.SendTimeout = socket.ReceiveTimeout;
            var body = new Byte[bodySize];
            var bodyIndex = 0;
            // Each pass reads at most what remains. With 10 bytes expected and 6, then 8, bytes
            // buffered, it reads 6 and then 4, leaving the other 4 on the socket.
            while (!chrono.PassedSeconds(communicationTimeout) && (bodyIndex < bodySize))
            {
                // Check if the peer is not listening, or is too busy.
                if (socket.Poll(1000000, SelectMode.SelectRead) && (socket.Available <= 0))
                {
                    // Stop the loop.
                    break;
                }

                // Get the number of bytes in the pipe.
                var bytesInPipe = socket.Available;
                if (bytesInPipe > 0)
                {
                    // Get the number of bytes to read.
                    var bytesToRead = Math.Min(bytesInPipe, bodySize - bodyIndex);

                    // Read the bytes.
                    socket.Receive(body, bodyIndex, bytesToRead, SocketFlags.None);
                    bodyIndex += bytesToRead;
                }
            }
            // Any shortfall throws, so a partly filled body is never returned.
            if (bodyIndex != bodySize)
            {
                // Throw an exception.
                throw new ValidationException(String.Format(
                    "Failed to read a response from the network. " +
                    "Ask the remote peer if he / she sees an error in the application's log. " +
                    "Make sure that you and your contacts are using the newest version of the application.\n\n" +
                    "The size of the received body is {0} instead of the expected size {1}. " +
                    "Increasing the communication timeout (per blob, per frame) to more than {2} seconds might solve " +
                    "this problem if it occurs regularly (but not always).",
                    bodyIndex, bodySize, this.CommunicationTimeoutPerBlob));
            }

            // Return.
            return body;
        }

        /// <summary>
        /// Returns a connected TCP socket that the caller owns and must close; Connect blocks until
        /// the connection succeeds or fails.
        /// </summary>
        public Socket CreateSocketForSendMessage(Byte[] remoteIpAddress, UInt16 remotePort)
        {
            // Validate the arguments.
            ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
            // Port 0 is rejected; the address must be 4 or 16 bytes long, or the IPAddress
            // constructor throws.
            ValidationUtils.Integer(remotePort, 1, UInt16.MaxValue, "remotePort");

            // Create the endpoint.
            var ipAddress = new System.Net.IPAddress(remoteIpAddress);
            var endpoint = new System.Net.IPEndPoint(ipAddress, remotePort);

            // Create the socket.
            var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // These options let one socket type reach both IPv4 and IPv6 peers. Platforms without
            // the protection level option (Mono) reject it, and the socket works without it.
            // Turning off IPv6Only applies only to IPv6 sockets, since the option is set at the
            // IPv6 level.
            try { socket.SetIPProtectionLevel(IPProtectionLevel.Unrestricted); }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ProtocolOption) { }
            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
            socket.Connect(endpoint);

            // Return the socket.
            return socket;
        }

        /// <summary>
        /// Writes one frame. The algorithm encodes the message, the header is built from the
        /// encoded bytes, and header and body go out in that order, so the header describes the
        /// encoded body while the log reports the raw message length.
        /// </summary>
        public void SendMessage(Socket socket, Byte[] message)
        {
            // Validate the arguments.
            ValidationUtils.ObjectHasContent(socket, "socket");
            ValidationUtils.ArrayHasContent(message, "message");

            // Log.
            var logMethod = LogManager.DebugStartMethod(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // Get the local addresses and ports.
                UInt16 localTcpPort;
                // The endpoints serve only the log lines, but the helpers validate them, so a
                // socket without IP endpoints fails here before anything is sent.
                var localIpAddress = NetworkingUtils.GetLocalIpAddress(socket, out localTcpPort);
                UInt16 remoteTcpPort;
                var remoteIpAddress = NetworkingUtils.GetRemoteIpAddress(socket, out remoteTcpPort);
                LogManager.DebugAddFormat(
                    "The IP address \"{0}\" on port {1} is sending a message to the IP address \"{2}\" on port {3}, " +
                    "with a message size of {4} bytes.",
                    NetworkingUtils.GetTextualIpAddress(localIpAddress), localTcpPort,
                    NetworkingUtils.GetTextualIpAddress(remoteIpAddress), remoteTcpPort,
                    message.Length);

                // Encode the body.
                var includeBody = this.CommunicationFrameAlg.EncodeBody(message);

                // Send the header.
                var header = this.CommunicationFrameAlg.SetupHeader(includeBody);
                // The header is sent under the size-1 timeout and the body under one scaled by the
                // encoded length. Each timeout is set before its Send, so a stalled peer makes
                // that Send throw instead of blocking indefinitely.
                var headerTimeout = NetworkingUtils.GetCommunicationTimeoutPerData(this.CommunicationTimeoutPerBlob);
                socket.ReceiveTimeout = TimeUtils.SecondsToMilli(headerTimeout);
                socket.SendTimeout = socket.ReceiveTimeout;
                socket.Send(header);

                // Send the message.
                var bodyTimeout = NetworkingUtils.GetCommunicationTimeoutPerData(this.CommunicationTimeoutPerBlob, includeBody.Length);
                socket.ReceiveTimeout = TimeUtils.SecondsToMilli(bodyTimeout);
                socket.SendTimeout = socket.ReceiveTimeout;
                socket.Send(includeBody);

                // Log.
                LogManager.DebugAddFormat(
                    "The IP address \"{0}\" on port {1} has sent a message to the IP address \"{2}\" on port {3}, " +
                    "with a message size of {4} bytes.",
                    NetworkingUtils.GetTextualIpAddress(localIpAddress), localTcpPort,
                    NetworkingUtils.GetTextualIpAddress(remoteIpAddress), remoteTcpPort,
                    message.Length);
            }
            finally
            {
                // Log.
                LogManager.DebugEndMethod(logMethod);
            }
        }

        /// <summary>
        /// Reads one frame with a fresh chronometer, so the header and body deadlines both count
        /// from this call. Returns the decoded body, and the log reports the decoded length.
        /// </summary>
        public Byte[] ReceiveMessage(Socket socket)
        {
            // Validate the arguments.
            ValidationUtils.ObjectHasContent(socket, "socket");

            // Log.
            var logMethod = LogManager.DebugStartMethod(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // Get the local addresses and ports.
                UInt16 localTcpPort;
                var localIpAddress = NetworkingUtils.GetLocalIpAddress(socket, out localTcpPort);
                UInt16 remoteTcpPort;
                var remoteIpAddress = NetworkingUtils.GetRemoteIpAddress(socket, out remoteTcpPort);
                LogManager.DebugAddFormat(
                    "The IP address \"{0}\" on port {1} is waiting for a message from the IP address \"{2}\" on port {3}.",
                    NetworkingUtils.GetTextualIpAddress(localIpAddress), localTcpPort,
                    NetworkingUtils.GetTextualIpAddress(remoteIpAddress), remoteTcpPort);

                // Get the buffer, decode it and return it.
                var chrono = new Chronometer();
                // Order matters: WaitHeader starts the chronometer and leaves the body bytes
                // buffered for WaitBody.
                var bodySize = this.WaitHeader(socket, chrono);
                var includeBody = this.WaitBody(socket, chrono, bodySize);
                var result = this.CommunicationFrameAlg.DecodeBody(includeBody);

                // Log.
                LogManager.DebugAddFormat(
                    "The IP address \"{0}\" on port {1} has received a message from the IP address \"{2}\" on port {3}, " +
                    "with a message size of {4} bytes.",
                    NetworkingUtils.GetTextualIpAddress(localIpAddress), localTcpPort,
                    NetworkingUtils.GetTextualIpAddress(remoteIpAddress), remoteTcpPort,
                    result.Length);

                // Return.
                return result;
            }
            finally
            {
                // Log.
                LogManager.DebugEndMethod(logMethod);
            }
        }

        /// <summary>
        /// Opens a connection, exchanges one request and one response, and closes the socket even
        /// when connecting, sending or receiving throws.
        /// </summary>
        public Byte[] SendRequestAndReceiveResponse(Byte[] remoteIpAddress, UInt16 remotePort, Byte[] request)
        {
            // Log.
            var logMethod = LogManager.DebugStartMethod(System.Reflection.MethodInfo.GetCurrentMethod());
            // Stays null if connecting fails; CloseSocket returns at once on null, so the finally
            // block still completes.
            Socket socket = null;
            try
            {
                // Create the socket.
                socket = this.CreateSocketForSendMessage(remoteIpAddress, remotePort);

                // Send the request and receive the response.
                this.SendMessage(socket, request);
                return this.ReceiveMessage(socket);
            }
            finally
            {
                // The nested finally keeps the end-of-method log even if closing throws something
                // other than a SocketException, which CloseSocket catches and logs.
                try
                {
                    // Close the socket.
                    NetworkingUtils.CloseSocket(socket);
                }
                finally
                {
                    // Log.
                    LogManager.DebugEndMethod(logMethod);
                }
            }
        }
    }
}
