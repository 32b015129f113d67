// Stand-in for the platform's DIMSE values of the N-SET service: command fields (PS3.7 annex E) and the Command Data Set Type that says a data set follows.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMCommandFieldDictionary
    {
        public const ushort DICOM_CF_N_SET_RQ = 0x0120;
        public const ushort DICOM_CF_N_SET_RSP = 0x8120;
        public const ushort DICOM_CDST_PRESENT = 0x0102;
    }
}
