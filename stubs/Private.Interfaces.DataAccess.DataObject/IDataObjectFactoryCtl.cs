// Stand-in for the platform's interface that hands a converter the factory of the data objects it makes.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectFactoryCtl
    {
        IDataObjectFactory DataObjectFactory { set; }
    }
}
