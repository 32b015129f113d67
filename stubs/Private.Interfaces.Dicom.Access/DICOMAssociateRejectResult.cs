// Stand-in for the platform's A-ASSOCIATE-RJ result values (PS3.8 9.3.4).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMAssociateRejectResult
    {
        reasonNotExecutedTransient = 2
    }
}
