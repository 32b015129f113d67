// Stand-in for the platform's resource control plug-in: tasks register with it and receive its control actions.
namespace Zentevik.EvvaVex.Private.Interfaces.Services.SystemController
{
    public interface IResourceControlPlugin
    {
        void Register(IResourceUsage task);
        void Unregister(IResourceUsage task);
    }
}
