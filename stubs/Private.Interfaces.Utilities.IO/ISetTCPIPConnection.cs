// Stand-in for the platform interface of a network repository or connection handed an already open TCP/IP connection (an accepted SCP socket).
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface ISetTCPIPConnection
    {
        ITCPIPNetworkConnection TCPIPConnection { set; }
    }
}
