// Stand-in for the platform's A-ASSOCIATE-RJ source values (PS3.8 9.3.4).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMAssociateRejectSource
    {
        reasonAssociationServiceProvidersACSERelatedFunction = 2
    }
}
