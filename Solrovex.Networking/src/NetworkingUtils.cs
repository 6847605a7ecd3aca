using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.PeerToPeer;
using System.Net.Sockets;

using Solrovex.Kernel;

namespace Solrovex.Networking
{
    /// <summary>
    /// Helpers for timeouts, address conversion, endpoints, host name lookup and peer address
    /// ordering.
    /// </summary>
    public static class NetworkingUtils
    {
        /// <summary>
        /// Gives a timeout in seconds of one blob per started 250000 bytes. For example, 1 byte
        /// gives 1 blob and 500001 bytes give 3 blobs. A dataSize outside 1..Int32.MaxValue is
        /// rejected.
        /// </summary>
        public static Int32 GetCommunicationTimeoutPerData(Int32 communicationTimeoutPerBlob, Int64 dataSize = 1)
        {
            // Validate the argument.
            ValidationUtils.Integer(communicationTimeoutPerBlob, 1, Int32.MaxValue, "communicationTimeoutPerBlob");
            ValidationUtils.Integer(dataSize, 1, Int32.MaxValue, "dataSize");

            // Return.
            var communicationTimeout = MathUtils.RoundUp(dataSize, 250000L);
            // The checked product throws OverflowException instead of wrapping when a large size
            // times a large per-blob value exceeds Int32.
            var communicationTimeoutPerData = checked((Int32)communicationTimeout * communicationTimeoutPerBlob);
            return communicationTimeoutPerData;
        }

        /// <summary>
        ///  Converts the specified IP address string into its equivalent binary representation.
        /// </summary>
        /// <param name="ipAddress">Can be null or empty.</param>
        /// <returns>Can be null.</returns>
        public static Byte[] GetBinaryIpAddressBuffer(String ipAddress)
        {
            // Check the arguments.
            if (TextUtils.NoContent(ipAddress))
            {
                // Null or empty text gives null. Malformed text makes IPAddress.Parse throw
                // FormatException.
                return null;
            }

            // Return the result;
            var result = System.Net.IPAddress.Parse(ipAddress);
            return result.GetAddressBytes();
        }

        /// <summary>
        ///  Converts the specified binary IP address into its equivalent textual representation.
        /// </summary>
        /// <param name="ipAddress">Can be null or empty.</param>
        /// <returns>Can be null.</returns>
        public static String GetTextualIpAddress(Byte[] ipAddress)
        {
            // Check the arguments.
            if (ArrayUtils.NoContent(ipAddress))
            {
                // A null or empty array gives null, which lets the log calls pass through missing
                // addresses.
                return null;
            }

            // Return the result;
            var result = new System.Net.IPAddress(ipAddress);
            return result.ToString();
        }

        /// <summary>
        /// Gets the local port.
        /// </summary>
        public static UInt16 GetLocalPort(Socket socket)
        {
            // Validate the argument.
            ValidationUtils.ObjectHasContent(socket, "socket");

            // Get the local address and port;
            var localEndpoint = socket.LocalEndPoint as IPEndPoint;
            ValidationUtils.ObjectHasContent(localEndpoint, "localEndpoint");
            // The checked cast matches the UInt16 port type used throughout. A port from
            // IPEndPoint always falls within UInt16 range.
            var localPort = checked((UInt16)localEndpoint.Port);

            // Return.
            return localPort;
        }

        /// <summary>
        /// Gets the local IP address and local port.
        /// </summary>
        public static Byte[] GetLocalIpAddress(Socket socket, out UInt16 localPort)
        {
            // Validate the argument.
            ValidationUtils.ObjectHasContent(socket, "socket");

            // Get the local address and port;
            var localEndpoint = socket.LocalEndPoint as IPEndPoint;
            // LocalEndPoint is not an IPEndPoint before the socket is bound, and the cast then
            // yields null, which this check rejects.
            ValidationUtils.ObjectHasContent(localEndpoint, "localEndpoint");
            var localIpAddress = localEndpoint.Address.GetAddressBytes();
            ValidationUtils.ArrayHasContent(localIpAddress, "localIpAddress");
            localPort = checked((UInt16)localEndpoint.Port);

            // Return.
            return localIpAddress;
        }

        /// <summary>
        /// Gets the remote port.
        /// </summary>
        public static UInt16 GetRemotePort(Socket socket)
        {
            // Validate the argument.
            ValidationUtils.ObjectHasContent(socket, "socket");

            // Get the remote address and port;
            var remoteEndpoint = socket.RemoteEndPoint as IPEndPoint;
            ValidationUtils.ObjectHasContent(remoteEndpoint, "remoteEndpoint");
            var remotePort = checked((UInt16)remoteEndpoint.Port);

            // Return.
            return remotePort;
        }

        /// <summary>
        /// Gets the remote IP address and remote port.
        /// </summary>
        public static Byte[] GetRemoteIpAddress(Socket socket, out UInt16 remotePort)
        {
            // Validate the argument.
            ValidationUtils.ObjectHasContent(socket, "socket");

            // Get the remote address and port;
            var remoteEndpoint = socket.RemoteEndPoint as IPEndPoint;
            // RemoteEndPoint is null on a socket that is not connected, and this check rejects
            // that case.
            ValidationUtils.ObjectHasContent(remoteEndpoint, "remoteEndpoint");
            var remoteIpAddress = remoteEndpoint.Address.GetAddressBytes();
            ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
            remotePort = checked((UInt16)remoteEndpoint.Port);

            // Return.
            return remoteIpAddress;
        }

        public static String GetLocalFullHostName()
        {
            // Get the domain name.
            var globalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // The domain suffix is appended only when one is set. Otherwise the bare host name is
            // returned.
            if (!TextUtils.NoContent(globalProperties.DomainName))
            {
                // Return.
                return String.Format("{0}.{1}", globalProperties.HostName, globalProperties.DomainName);
            }
            return globalProperties.HostName;
        }

        /// <summary>
        /// Returns the first IPv4 address in a private range, preferring 192.168/16, then 172.16/12
        /// (second byte 16 to 31), then 10/8. Each pass scans the full list in order. Throws when
        /// no IPv4 address falls in any of these ranges, even if other IPv4 addresses exist.
        /// </summary>
        public static String GetLocalIpAddressForPortForwarding()
        {
            // Get the local IPs.
            var localIps = Dns.GetHostAddresses(NetworkingUtils.GetLocalFullHostName());
            ValidationUtils.ArrayHasContent(localIps, "localIps");

            // Select the best peer IP.
            foreach (var localIp in localIps)
            {
                // Check the address family.
                if (localIp.AddressFamily != AddressFamily.InterNetwork)
                {
                    // Continue.
                    continue;
                }

                // Get the bytes of the IP address.
                var localIpBytes = localIp.GetAddressBytes();
                if ((localIpBytes[0] == 192) && (localIpBytes[1] == 168))
                {
                    // Return.
                    return localIp.ToString();
                }
            }
            foreach (var localIp in localIps)
            {
                // Check the address family.
                if (localIp.AddressFamily != AddressFamily.InterNetwork)
                {
                    // Continue.
                    continue;
                }

                // Get the bytes of the IP address.
                var localIpBytes = localIp.GetAddressBytes();
                if ((localIpBytes[0] == 172) && ((localIpBytes[1] >= 16) && (localIpBytes[1] <= 31)))
                {
                    // Return.
                    return localIp.ToString();
                }
            }
            foreach (var localIp in localIps)
            {
                // Check the address family.
                if (localIp.AddressFamily != AddressFamily.InterNetwork)
                {
                    // Continue.
                    continue;
                }

                // Get the bytes of the IP address.
                var localIpBytes = localIp.GetAddressBytes();
                if (localIpBytes[0] == 10)
                {
                    // Return.
                    return localIp.ToString();
                }
            }

            // Invalid.
            throw new ValidationException("No local IPv4 address was found.");
        }

        public static IPAddress[] ResolveUrl(String url)
        {
            // Validate the argument.
            ValidationUtils.TextHasContent(url, "url");

            // Resolve the URL.
            var hostEntry = Dns.GetHostEntry(url);
            // An empty address list is turned into null, so callers see null rather than an empty
            // array. A failed lookup throws from Dns.GetHostEntry instead.
            if ((hostEntry == null) || ArrayUtils.NoContent(hostEntry.AddressList))
            {
                // Return.
                return null;
            }
            return hostEntry.AddressList;
        }

        /// <summary>
        /// Orders addresses as global IPv6 first, then link-local or site-local IPv6, then usable
        /// IPv4. Within each group the input order is kept. IPv6 multicast addresses and the three
        /// excluded IPv4 values are left out, and duplicates are kept.
        /// </summary>
        public static System.Collections.Generic.List<IPAddress> GetPeerIpAddressesByPriority(IPAddress[] ipAddresses)
        {
            // Validate the argument.
            ValidationUtils.ObjectHasContent(ipAddresses, "ipAddresses");

            // First, add the IPv6 global addresses (which are public).
            var result = new System.Collections.Generic.List<IPAddress>();
            foreach (var ipAddress in ipAddresses)
            {
                // Check the address family.
                if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    // Continue.
                    continue;
                }

                // Add it.
                if (!ipAddress.IsIPv6LinkLocal && !ipAddress.IsIPv6SiteLocal && !ipAddress.IsIPv6Multicast)
                {
                    result.Add(ipAddress);
                }
            }

            // Then, add the IPv6 local addresses and IPv6 / IPv4 site addresses.
            foreach (var ipAddress in ipAddresses)
            {
                // Check the address family.
                if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    // Continue.
                    continue;
                }

                // Add it.
                if (ipAddress.IsIPv6LinkLocal || ipAddress.IsIPv6SiteLocal)
                {
                    result.Add(ipAddress);
                }
            }

            // Finally, add the IPv4 addresses (which are often private, from NAT).
            foreach (var ipAddress in ipAddresses)
            {
                // Check the address family.
                if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                {
                    // Continue.
                    continue;
                }

                // Add it.
                if ((ipAddress != IPAddress.Any) && (ipAddress != IPAddress.None) && (ipAddress != IPAddress.Broadcast))
                {
                    result.Add(ipAddress);
                }
            }

            // Return.
            return result;
        }

        /// <summary>
        /// Same ordering as the array overload, applied across all endpoints of every record. Here
        /// no IPv4 address is filtered out.
        /// </summary>
        public static System.Collections.Generic.List<IPAddress> GetPeerIpAddressesByPriority(PeerNameRecordCollection peerRecords)
        {
            // Validate the argument.
            ValidationUtils.ObjectHasContent(peerRecords, "peerRecords");

            // First, add the IPv6 global addresses (which are public).
            var result = new System.Collections.Generic.List<IPAddress>();
            foreach (var peerRecord in peerRecords)
            {
                foreach (var endpoint in peerRecord.EndPointCollection)
                {
                    // Check the address family.
                    if (endpoint.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        // Continue.
                        continue;
                    }

                    // Add it.
                    var ipAddress = endpoint.Address;
                    if (!ipAddress.IsIPv6LinkLocal && !ipAddress.IsIPv6SiteLocal && !ipAddress.IsIPv6Multicast)
                    {
                        result.Add(ipAddress);
                    }
                }
            }

            // Then, add the IPv6 local addresses and IPv6 / IPv4 site addresses.
            foreach (var peerRecord in peerRecords)
            {
                foreach (var endpoint in peerRecord.EndPointCollection)
                {
                    // Check the address family.
                    if (endpoint.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        // Continue.
                        continue;
                    }

                    // Add it.
                    var ipAddress = endpoint.Address;
                    if (ipAddress.IsIPv6LinkLocal || ipAddress.IsIPv6SiteLocal)
                    {
                        result.Add(ipAddress);
                    }
                }
            }

            // Finally, add the IPv4 addresses (which are often private, from NAT).
            foreach (var peerRecord in peerRecords)
            {
                foreach (var endpoint in peerRecord.EndPointCollection)
                {
                    // Check the address family.
                    if (endpoint.AddressFamily != AddressFamily.InterNetwork)
                    {
                        // Continue.
                        continue;
                    }

                    // Add it.
                    result.Add(endpoint.Address);
                }
            }

            // Return.
            return result;
        }

        /// <summary>
        /// Close the socket.
        /// 
        /// http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.aspx
        /// 
        /// Close: Closes the Socket connection and releases all associated unmanaged resources.
        /// </summary>
        public static void CloseSocket(Socket socket)
        {
            // Check the argument.
            if (socket == null)
            {
                // Return.
                return;
            }

            // Only SocketException is caught and logged, so closing in a finally block does not
            // replace the original exception with a socket error. Other exceptions still
            // propagate.
            try
            {
                // Close the socket.
                socket.Close();
            }
            catch (SocketException socketException)
            {
                LogManager.DebugAdd(socketException);
            }
        }

        /// <summary>
        /// Reads up to responseSizeMax bytes within receiveTimeout seconds. The returned array
        /// always has length responseSizeMax, and bytes after the received data stay zero. Callers
        /// cannot learn the received length from it.
        /// </summary>
        public static Byte[] WaitResponse(Socket socket, Double receiveTimeout, Int32 responseSizeMax, Boolean stopIfZero)
        {
            // Validate.
            ValidationUtils.ObjectHasContent(socket, "socket");

            // Initialize the timeout.
            socket.ReceiveTimeout = TimeUtils.SecondsToMilli(receiveTimeout);

            // Get the response.
            var chrono = new Chronometer();
            chrono.Start();
            var response = new Byte[responseSizeMax];
            var responseIndex = 0;
            while (!chrono.PassedSeconds(receiveTimeout) && (responseIndex < responseSizeMax))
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
                    // Whatever is buffered is read in one go, and exceeding the maximum throws
                    // instead of truncating. For example, with a maximum of 100, 90 bytes already
                    // read and 20 bytes available, the method throws.
                    var newResponseIndex = checked(responseIndex + bytesInPipe);
                    if (newResponseIndex > responseSizeMax)
                    {
                        // Throw an exception.
                        throw new ValidationException(String.Format("The size of the received response is bigger than the expected size {0}.", responseSizeMax));
                    }

                    // Read the bytes.
                    socket.Receive(response, responseIndex, bytesInPipe, SocketFlags.None);
                    responseIndex = newResponseIndex;

                    // Look for a zero.
                    if (stopIfZero && (Array.IndexOf(response, (Byte)0, 0, responseIndex) >= 0))
                    {
                        // Stop the loop.
                        break;
                    }
                }
            }

            // Validate the result.
            if (responseIndex <= 0)
            {
                // Throw an exception.
                throw new ValidationException("A response was not received in time.");
            }

            // Return.
            return response;
        }
    }
}
