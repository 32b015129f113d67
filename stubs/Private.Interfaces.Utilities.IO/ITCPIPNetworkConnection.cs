// Stand-in for the platform interface of an open TCP/IP connection (plain or TLS socket) read and written as byte streams.
using System.Net.Sockets;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface ITCPIPNetworkConnection : IByteInputStream, IByteOutputStream, IIOControl, IThrottleConnection
    {
        /// <summary>Receive timeout in seconds.</summary>
        int TimeoutSeconds { set; }

        /// <summary>The plain socket, or null for a TLS connection.</summary>
        Socket Socket { get; }

        /// <summary>The TLS socket, or null for a plain connection.</summary>
        Socket TLSSocket { get; }
    }
}
