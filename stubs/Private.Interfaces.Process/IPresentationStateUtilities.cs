// Stand-in for the platform's presentation-state utilities: makes the presentation state (window, rescale) that displays an image.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
    public interface IPresentationStateUtilities
    {
        /// <summary>The presentation state split into one presentation state per referenced series, made through the factory.</summary>
        System.Collections.Generic.IList<IDataObject> SplitPresentationState(IDataObject presentationState, IDataObjectFactory factory);

        void CreateImageSpecificPresentationState(IDataObject image, IDataObject template, out IDataObject presentationState);
    }
}
