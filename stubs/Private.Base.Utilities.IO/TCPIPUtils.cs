// Stand-in for the platform's TCP/IP helpers: resolving a listener address and describing socket errors for the session message table.
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public static class TCPIPUtils
    {
        /// <summary>Originator id of the messages made here.</summary>
        private const int Originator = 0x0711;

        /// <summary>
        /// The local address to listen on: empty or null means any address; otherwise an address
        /// literal or host name that must belong to this machine.
        /// </summary>
        public static IPResolveResult GetServerIPAddress(string ipAddress, out IPAddress result)
        {
            result = IPAddress.Any;
            if (string.IsNullOrEmpty(ipAddress) || ipAddress.Trim().Length == 0)
            {
                return IPResolveResult.Success;
            }
            string host = ipAddress.Trim();
            if (!IPAddress.TryParse(host, out result))
            {
                try
                {
                    IPAddress[] list = Dns.GetHostAddresses(host);
                    if (list.Length == 0)
                        return IPResolveResult.HostNotFound;
                    result = list[0];
                }
                catch (SocketException)
                {
                    result = null;
                    return IPResolveResult.HostNotFound;
                }
                catch (ArgumentException)
                {
                    result = null;
                    return IPResolveResult.InvalidAddress;
                }
            }
            if (IPAddress.IsLoopback(result) || result.Equals(IPAddress.Any) || result.Equals(IPAddress.IPv6Any))
            {
                return IPResolveResult.Success;
            }
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.Equals(result))
                        return IPResolveResult.Success;
                }
            }
            return IPResolveResult.AddressNotLocal;
        }

        public static void GetErrorAndResolution(IPResolveResult result, out int statusCode, out int checkNumber, out string[] problemList, out string[] resolutionList)
        {
            statusCode = Originator;
            checkNumber = 100 + (int)result;
            problemList = new[] { "The listener address could not be used: " + result };
            resolutionList = new[] { "Configure an IP address of this machine, or none to listen on all addresses." };
        }

        public static void GetSocketErrorDetails(SocketException e, string host, int port, out int statusCode, out int checkNumber, out string[] problemList, out string[] resolutionList, out string message)
        {
            int stackOffset;
            GetSocketErrorDetails(e, host, port, out statusCode, out checkNumber, out problemList, out resolutionList, out message, out stackOffset);
        }

        /// <summary>
        /// Describes a socket error; checkNumber is the socket error code and stackOffset the
        /// sub error code a caller puts in its exception.
        /// </summary>
        public static void GetSocketErrorDetails(SocketException e, string host, int port, out int statusCode, out int checkNumber, out string[] problemList, out string[] resolutionList, out string message, out int stackOffset)
        {
            statusCode = Originator;
            checkNumber = (int)e.SocketErrorCode;
            string where = (host ?? "") + (port > 0 ? ":" + port : "");
            message = "Socket error " + e.SocketErrorCode + " (" + e.ErrorCode + ")" + (where.Length > 0 ? " for " + where : "") + ": " + e.Message;
            problemList = new[] { e.SocketErrorCode.ToString(), where };
            switch (e.SocketErrorCode)
            {
                case SocketError.ConnectionRefused:
                    resolutionList = new[] { "Check that the peer is running and listens on " + where + "." };
                    break;
                case SocketError.TimedOut:
                case SocketError.HostUnreachable:
                case SocketError.NetworkUnreachable:
                    resolutionList = new[] { "Check the network path to " + where + "." };
                    break;
                case SocketError.AddressAlreadyInUse:
                    resolutionList = new[] { "Another program listens on port " + port + "." };
                    break;
                case SocketError.HostNotFound:
                    resolutionList = new[] { "Check the host name " + host + "." };
                    break;
                default:
                    resolutionList = new[] { "Check the network configuration of " + where + "." };
                    break;
            }
            stackOffset = (int)e.SocketErrorCode;
        }
    }
}
