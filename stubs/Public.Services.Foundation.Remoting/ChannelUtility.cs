// Stand-in for the platform's remoting helper: registers the described channel with .NET remoting (an IPC channel for IPCChannelProperties).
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
            IPCChannelProperties ipc = properties as IPCChannelProperties;
            if (ipc != null && ipc.PortName != null)
            {
                settings["portName"] = ipc.PortName;
                string socket = System.IO.Path.Combine("/tmp", ipc.PortName);   // Mono's IPC channel is a Unix socket left behind by an earlier process
                if (System.Type.GetType("Mono.Runtime") != null && System.IO.File.Exists(socket)) System.IO.File.Delete(socket);
            }
            ChannelServices.RegisterChannel(new IpcChannel(settings, null, null), properties.IsSecured);
        }
    }
}
