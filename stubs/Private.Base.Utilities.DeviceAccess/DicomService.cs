// Stand-in for the platform's DICOM services as kinds of session messages (STORAGE: the store service, as DICOMSessionConstants.StoreResponse).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DeviceAccess
{
    public enum DicomService
    {
        STORAGE = 1
    }
}
