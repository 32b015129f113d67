namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

    /// <summary>
    /// Static class that contains utilities related to binding in WCF
    /// </summary>
    public static class BindingUtilities
    {
        /// <summary>
        /// used when port number is not specified
        /// </summary>
        private const string defaultHost = "localhost";

        /// <summary>
        /// This API will parse the URL and extract its parts
        /// e.g. pull nettcp://localhost:2005/MipWcfService will result in binding = nettcp, portNo. = 2005, serviceUri = MipWcfService
        /// </summary>
        /// <param name="uri">uniform resource identifier of the WCF service endpoint</param>
        /// <param name="protocol">out param protocol http/nettcp</param>
        /// <param name="hostName">out param of the host name</param>
        /// <param name="portNo">out param of the port no</param>
        /// <param name="serviceUri">out param of the serviceUri/serviceName</param>
        public static void ParseUri(Uri uri, out string protocol, out string hostName, out int portNo, out string serviceUri)
        {
            // A null uri throws here and is logged before being rethrown.
            try
            {
                protocol = uri.Scheme;
                hostName = uri.Host;
                portNo = uri.Port;
                serviceUri = uri.AbsolutePath.Remove(0, 1); // Absolutepath of a nettcp://localhost:2005/MipWcfService is /MipWcfService ; Therefore remove 1st character i.e. /
            }
            catch (Exception e)
            {
                Log.LogFailed(LogEvent.bindingUtilities, "error while parsing the URI", e);
                throw;
            }
        }

        /// <summary>
        /// Builds a binding for a service, using the provided binding type.
        /// </summary>
        /// <param name="bindingType">The wanted binding type, must be support by this class.</param>
        /// <returns>The created Binding</returns>
        public static Binding CreateBinding(string bindingType)
        {
            Binding binding = null;
            switch (bindingType)
            {
                case BindingType.NetTcp:
                    binding = CreateTcpBinding();
                    break;
                case BindingType.Http:
                    binding = CreateHttpBinding();
                    break;
            }

            return binding;
        }

        /// <summary>
        /// A base address is also needed when creating a service host.
        /// This method returns the base address, using the provide binding type.
        /// </summary>
        /// <param name="bindingType">binding type</param>
        /// <param name="hostName">Host of the service.</param>
        /// <param name="wcfPortNumber">The port of the service. Note because a Tcp binding is used on this service, 
        /// a port number must not be used by the WCF client!</param>
        /// <param name="serviceUri">Name of the Service</param>
        /// <returns>The full URI of the service, containing the binding type, the host name and the service name.</returns>
        public static string GetEndPointBaseAddress(string bindingType, string hostName, int wcfPortNumber, string serviceUri)
        {
            string address = string.Empty;
            if (string.IsNullOrEmpty(hostName))
            {
                Log.LogWarning(LogEvent.bindingUtilities, "host name not provided , default:localhost");
                hostName = defaultHost;
            }

            switch (bindingType)
            {
                case BindingType.NetTcp:

                    if (wcfPortNumber > 0)
                    {
                        address = "net.tcp://" + hostName + ":" + wcfPortNumber + "/" + serviceUri;
                    }
                    else
                    {
                        Log.LogWarning(LogEvent.bindingUtilities, "Port no. not specified using the protocols default port No.");
                        address = "net.tcp://" + hostName + "/" + serviceUri;
                    }

                    break;
                case BindingType.Http:

                    if (wcfPortNumber > 0)
                    {
                        address = "http://" + hostName + ":" + wcfPortNumber + "/" + serviceUri;
                    }
                    else
                    {
                        Log.LogWarning(LogEvent.bindingUtilities, "port no. not specified used the protocols default port No.");
                        address = "http://" + hostName + "/" + serviceUri;
                    }

                    break;
                default:
                    Log.LogFailed(LogEvent.bindingUtilities, "Unsupported binding type: " + bindingType);
                    break;
            }

            return address;
        }

        /// <summary>
        /// Builds the wanted TCP binding, based on the configured properties
        /// </summary>
        /// <returns>The created binding, built from a NetTcpBinding.</returns>
        private static Binding CreateTcpBinding()
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
            tcpBinding.PortSharingEnabled = isPortSharingEnabled;
            tcpBinding.ReliableSession.Enabled = isReliableSessionEnabled;
            tcpBinding.ReliableSession.Ordered = isReliableSessionOrdered;
            tcpBinding.TransferMode = transferMode;
            tcpBinding.MaxReceivedMessageSize = maxMessageSize;
            tcpBinding.ReaderQuotas = CreateReaderQuotas(maxMessageSize);
            tcpBinding.OpenTimeout = timeout;
            tcpBinding.CloseTimeout = timeout;
            tcpBinding.SendTimeout = timeout;
            tcpBinding.ReceiveTimeout = timeout;

            tcpBinding.Security.Mode = SecurityMode.None;
            // The buffer and delay values are set on the elements of a custom binding built from
            // tcpBinding, and that custom binding is returned.
            CustomBinding customBinding = new CustomBinding(tcpBinding);
            BindingElementCollection bindingElementCollection = customBinding.Elements;
            TcpTransportBindingElement tcpTransportBindingElement = bindingElementCollection.Find<TcpTransportBindingElement>();
            tcpTransportBindingElement.ConnectionBufferSize = connectionBufferSize;
            // A buffered transfer needs MaxBufferSize equal to MaxReceivedMessageSize, which the
            // element keeps unless MaxBufferSize is set.
            if (transferMode == TransferMode.Streamed)
            {
                tcpTransportBindingElement.MaxBufferSize = connectionBufferSize;
            }
            tcpTransportBindingElement.MaxOutputDelay = new TimeSpan(0, 0, 0, maxOutputDelay);

            return customBinding;
        }

        /// <summary>
        /// Builds the wanted HTTP binding, based on the configured properties
        /// </summary>
        /// <returns>The created binding, built from a WSHttpBinding.</returns>
        private static Binding CreateHttpBinding()
        {
            WSHttpBinding httpBinding = new WSHttpBinding(SecurityMode.None);
            httpBinding.ReliableSession.Enabled = isReliableSessionEnabled;
            httpBinding.ReliableSession.Ordered = isReliableSessionOrdered;
            httpBinding.OpenTimeout = timeout;
            httpBinding.CloseTimeout = timeout;
            httpBinding.SendTimeout = timeout;
            httpBinding.ReceiveTimeout = timeout;

            httpBinding.MaxReceivedMessageSize = maxMessageSize;
            httpBinding.ReaderQuotas = CreateReaderQuotas(maxMessageSize);
            // As in the TCP case, these transport element changes apply to the elements of a custom
            // binding built from httpBinding, and that custom binding is returned.
            CustomBinding customBinding = new CustomBinding(httpBinding);
            BindingElementCollection bindingElementCollection = customBinding.Elements;
            HttpTransportBindingElement httpTransportBindingElement = bindingElementCollection.Find<HttpTransportBindingElement>();
            if (transferMode == TransferMode.Streamed)
            {
                httpTransportBindingElement.MaxBufferSize = connectionBufferSize;
            }
            httpTransportBindingElement.TransferMode = transferMode;

            return customBinding;
        }

        /// <summary>
        /// Builds a quota object for reader with the properties set.
        /// </summary>
        /// <param name="maxReceivedMessageSize">maximum message size</param>
        /// <returns>New quota object.</returns>
        private static XmlDictionaryReaderQuotas CreateReaderQuotas(int maxReceivedMessageSize)
        {
            XmlDictionaryReaderQuotas quota = new XmlDictionaryReaderQuotas();
            // The array length quota follows maxMessageSize, not the separately configured
            // maxArrayLength.
            quota.MaxArrayLength = maxReceivedMessageSize;
            quota.MaxBytesPerRead = maxBytesPerRead;
            quota.MaxStringContentLength = maxStringContentLength;
            return quota;
        }

        /// <summary>
        /// All of the settings below are read once, during static initialization of the class.
        /// Registry changes need a process restart to take effect.
        /// </summary>
        private static Wall myWall = Wall.RootGetWall("BindingUtilities");

        /// <summary>
        /// Defines whether or not the port of the invoked service should be shared.
        /// If not shared, each Execution Service (self hosting WCF service) will have its own port. 
        /// This port has to be unique between service invocations.
        /// </summary>
        private static bool isPortSharingEnabled = Wall.GetBoolean(myWall, "isPortSharingEnabled", true);

        /// <summary>
        /// Defines whether the reliable session should be used by the WCF consumers (clients) and services.
        /// </summary>
        private static bool isReliableSessionEnabled = Wall.GetBoolean(myWall, "isReliableSessionEnabled", false);

        /// <summary>
        /// Defines whether the reliable will perform ordering or not.
        /// If true, the reliable session will add a sequence number to all send messages.
        /// On the receiver, that sequence number will be used to ensure correct order.
        /// </summary>
        private static bool isReliableSessionOrdered = Wall.GetBoolean(myWall, "isReliableSessionOrdered", true);

        /// <summary>
        /// Defines the wanted TransferModel for the WCF client and service communication.
        /// Two options:
        /// Buffered = data will be passed in one block and message closes after the first call is finished.
        /// Streamed = data is send in chunks, plus message are closed at the end of the service call.
        /// </summary>
        private static string transferModeString = Wall.GetString(myWall, "transferMode", "Buffered");
        /// <summary>
        /// An unknown transfer mode string throws during type initialization, which makes every
        /// member of this class unusable.
        /// </summary>
        private static TransferMode transferMode = (TransferMode)Enum.Parse(typeof(TransferMode), transferModeString, true);

        /// <summary>
        /// Defines maximum message size. 1024 * 1024 * 16 = 16777216 = 16MB
        /// </summary>
        private static int maxMessageSize = Wall.GetInt(myWall, "maxMessageSize", 1024 * 1024 * 16);

        /// <summary>
        /// Defines the connection buffer size.
        /// </summary>
        private static int connectionBufferSize = Wall.GetInt(myWall, "connectionBufferSize", 0x080000); // 524288

        private static int maxArrayLength = Wall.GetInt(myWall, "maxArrayLength", 0x080000); // 524288

        /// <summary>
        /// Defines maximum number of bytes a read of a MessageClass can contain minimum size: 568 bytes
        /// </summary>
        private static int maxBytesPerRead = Wall.GetInt(myWall, "maxBytesPerRead", 0x080000); // 524288

        /// <summary>
        /// Defines the maximum number of characters that a string must have encoded in the XML stream.
        /// </summary>
        private static int maxStringContentLength = Wall.GetInt(myWall, "maxStringContentLength", 0x080000); // 524288

        /// <summary>
        /// The maximum output delay (in seconds) of the TCP transport.
        /// </summary>
        private static int maxOutputDelay = Wall.GetInt(myWall, "maxOutputDelay", 0x000064); // 100

        /// <summary>
        /// Timeout is disabled by default, which means a 100-hour timeout. Otherwise the timeout is
        /// one minute.
        /// </summary>
        private static bool disableTimeout = Wall.GetBoolean(myWall, "disableTimeout", true);

        private static TimeSpan timeout = disableTimeout ? new TimeSpan(100, 0, 0) : new TimeSpan(0, 1, 0);
    }
}
