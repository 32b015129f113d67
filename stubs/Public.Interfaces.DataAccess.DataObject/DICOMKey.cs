// Stand-in for the platform's DIMSE command element tags (PS3.7 annex E) named by key.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DICOMKey : uint
    {
        dicomAffectedSOPClassUID = 0x00000002,
        dicomCommandField = 0x00000100,
        dicomMessageID = 0x00000110,
        dicomMessageIDBeingRespondedTo = 0x00000120,
        dicomCommandDataSetType = 0x00000800,
        dicomStatus = 0x00000900
    }
}
