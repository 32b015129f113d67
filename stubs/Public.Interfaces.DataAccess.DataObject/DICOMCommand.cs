// Stand-in for the platform's DIMSE command field values (PS3.7 annex E); two spellings of one command share its value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DICOMCommand : ushort
    {
        DICOM_C_STORE_RQ = 0x0001,
        DICOM_C_STORE_RSP = 0x8001,
        C_ECHO_RQ = 0x0030,
        C_ECHO_RSP = 0x8030,
        DICOM_N_EVENT_REPORT_RQ = 0x0100
    }
}
