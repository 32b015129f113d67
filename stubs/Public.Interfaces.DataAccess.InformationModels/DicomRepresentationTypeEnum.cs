// Stand-in for the platform's DICOM value representations (VR) as codes; the order is the standard's VR table (AE=0 ... UT=25).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public enum DicomRepresentationTypeEnum
    {
        SQVR = 17,
    }
}
