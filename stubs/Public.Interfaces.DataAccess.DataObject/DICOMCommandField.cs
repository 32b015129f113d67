// Stand-in for the platform's DIMSE command field values of the N-CREATE and N-DELETE services (PS3.7 annex E).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMCommandField
    {
        public const ushort DICOM_N_CREATE_RQ = 0x0140;
        public const ushort DICOM_N_CREATE_RSP = 0x8140;
        public const ushort N_DELETE_RQ = 0x0150;
        public const ushort N_DELETE_RSP = 0x8150;
    }
}
