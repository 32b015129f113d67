// Stand-in for the platform's preloading of repository objects: called when the leaf object's bulk data has been preloaded.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public delegate void PreloadCallBack(IDataObject leafNode);
}
