// Stand-in for the platform's viewing interface of a component set up by a control model data object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC
{
    public interface IInitialize
    {
        IDataObject ControlModel { get; set; }
    }
}
