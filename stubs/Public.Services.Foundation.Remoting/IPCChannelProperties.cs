// Stand-in for the platform's description of an inter-process (IPC) remoting channel: adds the port name.
namespace Zentevik.EvvaVex.Public.Services.Foundation.Remoting
{
    public class IPCChannelProperties : ChannelProperties
    {
        public string PortName { get; set; }
    }
}
