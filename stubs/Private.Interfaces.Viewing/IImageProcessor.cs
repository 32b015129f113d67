// Stand-in for the platform's image processor: renders an image object through a presentation state into a new image object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing
{
    public interface IImageProcessor
    {
        void Init(IDataObject image, IDataObject presentationState, IDataObject codecControl);
        IDataObject Image { get; }
    }
}
