// Stand-in for the platform's A-ASSOCIATE-RJ reason values (PS3.8 9.3.4).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMAssociateRejectReasons
    {
        reasonProcVersionNotImplementedOrSupported = 2
    }
}
