// Stand-in for the platform's conversion step interface.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IConversion
    {
        IDataObject Convert(IDataObject inputDataObject);
    }
}
