// Stand-in for the platform's presentation-state utilities: makes the presentation state (window, rescale) that displays an image.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
    public interface IPresentationStateUtilities
    {
        void CreateImageSpecificPresentationState(IDataObject image, IDataObject template, out IDataObject presentationState);
    }
}
