// Stand-in for the platform's remoting helper: registers the described channel with .NET remoting (an IPC client channel: the calls to the platform's services go out on it).
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Zentevik.EvvaVex.Public.Services.Foundation.Remoting
{
    public static class ChannelUtility
    {
        public static void RegisterChannel(ChannelProperties properties)
        {
            Hashtable settings = new Hashtable();
            settings["name"] = properties.ChannelName;
            // Client side only: nothing is served on the port name, and a listening channel's thread (blocked in accept
            // under Mono) is at times not ended when the process exits, so the process stays.
            ChannelServices.RegisterChannel(new IpcClientChannel(settings, null), properties.IsSecured);
        }
    }
}
