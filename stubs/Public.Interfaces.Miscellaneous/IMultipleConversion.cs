// Stand-in for the platform's converter plug-in that turns one data object into any number of them.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IMultipleConversion
    {
        IDataObject[] Convert(IDataObject dataObjectIn);
        bool CanConvert(IDataObject dataObjectIn);
    }
}
