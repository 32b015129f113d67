// Stand-in for the platform's DIMSE command field values of the N-ACTION service (PS3.7 annex E).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DicomCommandField
    {
        public const ushort DICOM_N_ACTION_REQUEST_COMMAND_FIELD = 0x0130;
        public const ushort DICOM_N_ACTION_RESPONSE_COMMAND_FIELD = 0x8130;
    }
}
