// Stand-in for the platform's interface of the normalized (PIIM) to DICOM transform.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IPIIMToDICOMTransform
    {
        System.Collections.IList Transform(IDataObject theNormalizedDataObject, IDataObject thePresentationStateToApply, PIIM2DICOMProcessingMode theProcessingMode);
    }
}
