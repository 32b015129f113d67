// Stand-in for the platform's in-memory value representations by DICOM VR name (DorlelioVR codes: strings 15, OB 0, US 3, SQ 20: a sequence is a data-object array).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DORLELIOValueRepresentations
    {
        OB = 0,
        US = 3,
        LO = 15,
        SQ = 20
    }
}
