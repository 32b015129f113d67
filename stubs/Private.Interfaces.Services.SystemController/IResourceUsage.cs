// Stand-in for the platform's resource control: a task whose use of resources (network, disk) the system controller may restrict.
namespace Zentevik.EvvaVex.Private.Interfaces.Services.SystemController
{
    public interface IResourceUsage
    {
        /// <summary>The kind of task, as the control actions name it.</summary>
        string TaskIdentity { get; }

        void Control(IResourceControlAction action);
    }
}
