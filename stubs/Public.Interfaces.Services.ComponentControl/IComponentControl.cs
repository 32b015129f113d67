// Stand-in for the platform's component-control interface: the life-cycle calls the platform makes on a service component.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl
{
    public interface IComponentControl
    {
        IDataObject Initialize(IDataObject dataset);

        IDataObject Activate(IDataObject dataset);

        IDataObject Deactivate(IDataObject dataset);

        IDataObject Shutdown(IDataObject dataset);

        ComponentState GetComponentState();
    }
}
