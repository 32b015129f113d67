// Stand-in for the platform's command field values of the DIMSE responses an SCU receives (PS3.7 annex E).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class CommandFields
    {
        public const ushort ReceivedCStoreResponse = 0x8001;
        public const ushort ReceivedCGetResponse = 0x8010;
        public const ushort ReceivedCFindResponse = 0x8020;
        public const ushort ReceivedCMoveResponse = 0x8021;
        public const ushort ReceivedNGetResponse = 0x8110;
        public const ushort ReceivedNSetResponse = 0x8120;
        public const ushort ReceivedNActionResponse = 0x8130;
        public const ushort ReceivedNCreateResponse = 0x8140;

        /// <summary>Requests, and the command element tags of their fields.</summary>
        public const ushort DICOM_N_EVENT_REPORT_RQ = 0x0100;
        public const ushort DICOM_N_ACTION_RQ = 0x0130;
        public const uint DICOM_COMMAND_FIELD = 0x00000100;
        public const uint DICOM_COMMANDGROUP_DATA_SET_TYPE = 0x00000800;
    }
}
