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
            // The port carries the process id: several processes on this machine (the start, test runs) each keep their own.
            if (ipc != null && ipc.PortName != null)
                settings["portName"] = ipc.PortName + "_" + System.Diagnostics.Process.GetCurrentProcess().Id;
            ChannelServices.RegisterChannel(new IpcChannel(settings, null, null), properties.IsSecured);
        }
    }
}
