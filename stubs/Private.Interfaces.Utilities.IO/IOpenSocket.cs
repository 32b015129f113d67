// Stand-in for the platform interface that opens TCP/IP connections: connecting to "host#port", or accepting on a listener.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IOpenSocket
    {
        ITCPIPNetworkConnection OpenSocket(string addressToConnect);

        ITCPIPNetworkConnection AcceptIncomingRequest();

        void CloseListener();
    }
}
