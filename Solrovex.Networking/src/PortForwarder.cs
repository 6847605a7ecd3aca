/*
 * Finds a UPnP internet gateway on the local network and uses its WANIPConnection:1 service to
 * read the external IP address and to add or remove port mappings. DiscoverService must run first.
 * It multicasts a discovery message over UDP and takes the location header from the reply. It then
 * fetches the device description XML, checks the device type, and resolves the control URL into
 * ServiceUrl. GetExternalIpAddress and AddRule throw when ServiceUrl is empty, while RemoveRule
 * quietly returns. Each of these posts a SOAP envelope through MakeRequest, which returns the
 * parsed XML reply.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Solrovex.Kernel;
using Solrovex.Networking.Properties;

namespace Solrovex.Networking
{
    // WANIPConnection:1 documentation: http://upnp.org/specs/gw/UPnP-gw-WANIPConnection-v1-Service.pdf
    public class PortForwarder
    {
        #region Constants

        // See http://upnp.org/specs/arch/UPnP-arch-DeviceArchitecture-v1.0.pdf
        private const string ServiceIpAddress = "239.255.255.250";

        // See http://upnp.org/specs/arch/UPnP-arch-DeviceArchitecture-v1.0.pdf
        private const ushort ServicePort = 1900;

        // If the router sleeps, a response can take seconds. This is why the timeout is 5 seconds.
        private const int ReceiveTimeout = 5;

        /// <summary>
        /// Size limit handed to NetworkingUtils.WaitResponse when reading the discovery reply.
        /// </summary>
        private const int ResponseSizeMax = 2000;

        /// <summary>
        /// Placeholders: {0} is the missing item, {1} is the local address or URL that was queried,
        /// and {2} is the raw reply.
        /// </summary>
        private const string ServiceResponseDoesntContain = "The response of the port forwarding service doesn't contain \"{0}\". Try to disable and reenable the UPnP in your router. Connection URL \"{1}\". Response: \"{2}\"";
        /// <summary>
        /// Searched for anywhere in the discovery reply text, not only in a particular header.
        /// </summary>
        private const string UpnpRootDevice = "::upnp:rootdevice";
        private const string InternetGatewayDevice = "InternetGatewayDevice";
        /// <summary>
        /// The prefix tns only resolves after each document's namespace manager maps it to
        /// urn:schemas-upnp-org:device-1-0.
        /// </summary>
        private const string DeviceTypeNodeXPath = "//tns:device/tns:deviceType/text()";
        /// <summary>
        /// Only a service whose type is exactly WANIPConnection:1 matches, so a gateway offering
        /// another service type fails discovery with a "control URL" error.
        /// </summary>
        private const string ControlUrlNodeNodeXPath = "//tns:service[tns:serviceType=\"urn:schemas-upnp-org:service:WANIPConnection:1\"]/tns:controlURL/text()";
        /// <summary>
        /// Has no prefix, so it matches a NewExternalIPAddress element that is in no namespace.
        /// </summary>
        private const string ExternalIpAddressNodeXPath = "//NewExternalIPAddress/text()";
        private const string NoServiceMessageTemplate = "A port forwarding service was not found. Make sure that the firewall allows outbound traffic for the application, to the IP address {0}, to the remote port {1}, using the UDP protocol.\n\n Also ensure that the UPnP protocol is enabled in your router, and that the application's folder is inside your computer's \"Program Files\" folder.\n\nIf you are sure that your computer is not connected to a router, or that your contacts do not use your alternative peer address to contact you (through your IPv4 address), you can uncheck the \"Forward ports\" check-box from the configuration of your storehouse(s).";

        /// <summary>
        /// Formatted once, when the type is initialized, with the multicast address and port.
        /// </summary>
        public static readonly string NoServiceMessage = string.Format
        (
            NoServiceMessageTemplate,
            ServiceIpAddress, ServicePort
        );

        #endregion

        #region Attributes

        /// <summary>
        /// Turns the discovery and SOAP messages into bytes and the UDP reply back into text.
        /// </summary>
        private TextEncoding TextEncoding = KernelUtils.GetDeepTextEncoding();
        /// <summary>
        /// Absolute control URL of the gateway service; it stays null until DiscoverService
        /// succeeds, because DiscoverService clears it first.
        /// </summary>
        private string ServiceUrl;

        #endregion

        #region Class methods

        private static string GetRootDescriptorUrl(string message)
        {
            if (TextUtils.NoContent(message))
                return null;

            var urlStartIndex = message.IndexOf("location:", StringComparison.OrdinalIgnoreCase);

            if (urlStartIndex < 0)
                return null;

            urlStartIndex += "location:".Length;

            var urlEndIndex = message.IndexOf("\r", urlStartIndex, StringComparison.OrdinalIgnoreCase);

            if (urlEndIndex < 0)
                urlEndIndex = message.Length;

            return message.Substring(urlStartIndex, urlEndIndex - urlStartIndex).Trim();
        }
        private static string CreateServiceUrl(string rootDescriptorUrl, string controlUrl)
        {
            if (TextUtils.NoContent(rootDescriptorUrl))
                return null;

            if (TextUtils.NoContent(controlUrl))
                return null;

            // Description URL may included a path after the root domain (this would break later requests if not for this)
            var descriptionUri = new Uri(rootDescriptorUrl);

            return new Uri(descriptionUri, controlUrl).AbsoluteUri;
        }

        public bool HasDiscoveredService => ServiceUrl.HasContent();

        private Exception GetServiceResponseDoesntContainException(string missingInformation, string connectionUrl, string serviceResponse)
        {
            return new ValidationException(string.Format(ServiceResponseDoesntContain, missingInformation, connectionUrl, serviceResponse));
        }

        #endregion

        #region Instance methods

        /// <summary>
        /// Guard for the operations that need a discovered service; it throws a plain Exception
        /// rather than a ValidationException.
        /// </summary>
        private void CheckInitialized()
        {
            if (!HasDiscoveredService)
                throw new Exception("Either no port forwarding service is available, or \"DiscoverService\" has not been called.");
        }
        /// <summary>
        /// Sends one discovery message and returns the root description URL from the first reply,
        /// throwing a ValidationException if the reply lacks the root device marker or a location.
        /// </summary>
        private string DiscoverRouterDescriptorUrl()
        {
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // ReceiveTimeout is in seconds, so it is converted for the socket's millisecond
            // setting.
            client.SendTimeout = TimeUtils.SecondsToMilli(ReceiveTimeout);

            var localIpAddress = NetworkingUtils.GetLocalIpAddressForPortForwarding();

            LogManager.DebugAddFormat("Attempting to discover a router from the IP address {0}.", localIpAddress);

            var ipAddress = IPAddress.Parse(localIpAddress);

            // Port 0 lets the system pick a free local port; the router replies to this endpoint,
            // which WaitResponse then reads.
            client.Bind(new IPEndPoint(ipAddress, 0));

            // Find the service
            var serviceMessage = string.Format(Resources.DiscoverService, ServiceIpAddress, ServicePort, ReceiveTimeout);

            LogManager.DebugAddFormat("Request \"{0}\":\n\n{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, serviceMessage);

            // The resource template receives the multicast address, the port and the timeout in
            // seconds.
            var serviceRequestData = TextEncoding.TextToArray(serviceMessage, false);
            var serviceEnd = new IPEndPoint(IPAddress.Parse(ServiceIpAddress), ServicePort);

            client.SendTo(serviceRequestData, serviceEnd);

            // The same seconds value bounds how long the reply is awaited.
            var response = TextEncoding.ArrayToText(NetworkingUtils.WaitResponse(client, (double)ReceiveTimeout, ResponseSizeMax, true));

            LogManager.DebugAddFormat("Response \"{0}\":\n\n{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, response);

            if (!TextUtils.Contains(response, UpnpRootDevice))
                throw GetServiceResponseDoesntContainException(UpnpRootDevice, localIpAddress, response);

            var rootDescriptorUrl = GetRootDescriptorUrl(response);

            if (rootDescriptorUrl.NoContent())
                throw GetServiceResponseDoesntContainException("root descriptor URL", localIpAddress, response);

            return rootDescriptorUrl;
        }
        /// <summary>
        /// Checks that all three arguments have content, wraps the message in the
        /// Resources.MakeRequest envelope, POSTs it, and returns the parsed reply. The callers in
        /// this class use it for GetExternalIPAddress, AddPortMapping and DeletePortMapping.
        /// </summary>
        private XmlDocument MakeRequest(string url, string message, string action)
        {
            url.TextHasContent("url");
            message.TextHasContent("message");
            action.TextHasContent("action");

            var messageText = string.Format(Resources.MakeRequest, message);
            var messageData = TextEncoding.TextToArray(messageText, false);

            LogManager.DebugAddFormat("Request \"{0}\":\n\n{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, messageText);

            var request = WebRequest.Create(url);

            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            // Must equal the byte count written to the request stream below.
            request.ContentLength = messageData.Length;
            // For example, the action "AddPortMapping" becomes
            // "urn:schemas-upnp-org:service:WANIPConnection:1#AddPortMapping" in quotes.
            request.Headers.Add("SOAPACTION", string.Format("\"urn:schemas-upnp-org:service:WANIPConnection:1#{0}\"", action));

            using (var stream = request.GetRequestStream())
                stream.Write(messageData, 0, messageData.Length);

            XmlDocument result;

            using (var response = request.GetResponse() as HttpWebResponse)
            {
                // A reply with no Content-Length header reports -1 and is rejected here too.
                if (response.ContentLength <= 0 || response.StatusCode != HttpStatusCode.OK)
                    throw new ValidationException(string.Format("The request to the URL \"{0}\" has returned the state code {1}.", url, response.StatusCode));

                // A null resolver stops the loader from fetching external DTDs or entities named
                // in the router's reply.
                result = new XmlDocument { XmlResolver = null };

                result.Load(response.GetResponseStream());
            }

            LogManager.DebugAddFormat("Response \"{0}\":\n\n{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, result.OuterXml);

            return result;
        }
        /// <summary>
        /// For example, 1023 returns false and 1024 returns true.
        /// </summary>
        public static bool MayForward(ushort port)
        {
            // Ports below 1024 are for administrative tasks
            return port >= 1024;
        }
        /// <summary>
        /// Throws on any failed step. Because ServiceUrl is cleared first, a failed rediscovery
        /// also disables the previously found service.
        /// </summary>
        public void DiscoverService()
        {
            ServiceUrl = null;

            var rootDescriptorUrl = DiscoverRouterDescriptorUrl();

            LogManager.DebugAddFormat("Request \"{0}\": {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, rootDescriptorUrl);

            // Get root device description
            var response = WebRequest.Create(rootDescriptorUrl).GetResponse() as HttpWebResponse;

            // Same acceptance rule as in MakeRequest: a positive length and status 200.
            if (response.ContentLength <= 0 || response.StatusCode != HttpStatusCode.OK)
                throw new ValidationException(string.Format("The request to the URL \"{0}\" has returned the state code {1}.", rootDescriptorUrl, response.StatusCode));

            var result = new XmlDocument { XmlResolver = null };

            result.Load(response.GetResponseStream());

            LogManager.DebugAddFormat("Response \"{0}\":\n\n{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, result.OuterXml);

            var nameSpaceManager = new XmlNamespaceManager(result.NameTable);

            nameSpaceManager.AddNamespace("tns", "urn:schemas-upnp-org:device-1-0");

            var deviceTypeNode = result.SelectSingleNode(DeviceTypeNodeXPath, nameSpaceManager);

            // Accepts a device type such as "urn:schemas-upnp-org:device:InternetGatewayDevice:1".
            if (!TextUtils.Contains(deviceTypeNode?.Value, InternetGatewayDevice))
                throw GetServiceResponseDoesntContainException(InternetGatewayDevice, rootDescriptorUrl, result.OuterXml);

            var controlUrlNode = result.SelectSingleNode(ControlUrlNodeNodeXPath, nameSpaceManager);

            // Both a missing node and empty text count as no control URL.
            if (controlUrlNode?.Value.NoContent() ?? true)
                throw GetServiceResponseDoesntContainException("control URL", rootDescriptorUrl, result.OuterXml);

            // Both arguments have content at this point, so ServiceUrl ends up non-null.
            ServiceUrl = CreateServiceUrl(rootDescriptorUrl, controlUrlNode.Value);
        }
        /// <summary>
        /// Sends the parameterless GetExternalIPAddress action and parses the returned text;
        /// IPAddress.Parse throws a FormatException when the text is not an address.
        /// </summary>
        public IPAddress GetExternalIpAddress()
        {
            CheckInitialized();

            var message = Resources.GetExternalIpAddress;
            var document = MakeRequest(ServiceUrl, message, "GetExternalIPAddress");
            var nameSpaceManager = new XmlNamespaceManager(document.NameTable);

            nameSpaceManager.AddNamespace("tns", "urn:schemas-upnp-org:device-1-0");

            var externalIpAddressText = document.SelectSingleNode(ExternalIpAddressNodeXPath, nameSpaceManager).Value;

            if (externalIpAddressText.NoContent())
                throw GetServiceResponseDoesntContainException("external IP address", ServiceUrl, document.OuterXml);

            return IPAddress.Parse(externalIpAddressText);
        }
        /// <summary>
        /// The mapping's internal client is the same local address used when binding the discovery
        /// socket. Template arguments are, in order: port, protocol, local address and description.
        /// The reply document is discarded, so failures surface only as exceptions.
        /// </summary>
        public void AddRule(string description, ushort port, ProtocolType protocol = ProtocolType.Tcp)
        {
            CheckInitialized();

            // A ushort already fits 0 to 65535, so only port 0 falls outside this range.
            ValidationUtils.Integer(port, 1, ushort.MaxValue, nameof(port), null, null);

            // The enum name is sent in upper case, e.g. "TCP" or "UDP".
            var message = string.Format(Resources.AddRule, port, protocol.ToString().ToUpperInvariant(), NetworkingUtils.GetLocalIpAddressForPortForwarding(), description);

            MakeRequest(ServiceUrl, message, "AddPortMapping");
        }
        /// <summary>
        /// Unlike AddRule, this skips CheckInitialized and returns quietly when no service is
        /// known. Cleanup therefore does not throw after discovery was lost.
        /// </summary>
        public void RemoveRule(ushort port, ProtocolType protocol = ProtocolType.Tcp)
        {
            // Porsibly a router restart terminated the discovery of the service, or some similar issue happened
            if (ServiceUrl.NoContent())
                return;

            ValidationUtils.Integer(port, 1, ushort.MaxValue, nameof(port), null, null);

            // The port and protocol must match those passed to AddRule for the router to find the
            // mapping.
            var message = string.Format(Resources.RemoveRule, port, protocol.ToString().ToUpperInvariant());

            MakeRequest(ServiceUrl, message, "DeletePortMapping");
        }

        #endregion
    }
}
