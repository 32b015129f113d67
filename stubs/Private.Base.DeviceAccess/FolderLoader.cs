// Stand-in for the platform's storage device: loads composites whose URI is the path of their file.
using System.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.DeviceAccess
{
    public class FolderLoader : ILoader
    {
        public ILoadableDicomObject GetComposite(string compositeURI)
        {
            if (!File.Exists(compositeURI)) throw new NotPresentException("No stored composite " + compositeURI);
            return new LoadableDicomObject(compositeURI);
        }
    }
}
