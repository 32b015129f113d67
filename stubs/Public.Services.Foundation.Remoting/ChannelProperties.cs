// Stand-in for the platform's remoting channel description: name and whether the channel is secured.
namespace Zentevik.EvvaVex.Public.Services.Foundation.Remoting
{
    public class ChannelProperties
    {
        public string ChannelName { get; set; }
        public bool IsSecured { get; set; }
    }
}
