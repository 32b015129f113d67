// Stand-in for the platform's attribute converter: turns the attributes of a normalized (PIIM) image or presentation state into their DICOM form in place.
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IAttributeConverter
    {
        void Init(int processingMode, TransferSettings settings);
        void Convert(IDataObject image, IDataObject presentationState);
        void ConvertPresentationState(IDataObject presentationState);
    }
}
