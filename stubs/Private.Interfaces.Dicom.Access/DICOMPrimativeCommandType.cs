// Stand-in for the platform's DIMSE request command field values (PS3.7 E.1, Command Field (0000,0100)).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMPrimativeCommandType : ushort
    {
        C_STORE_RQ_CMD = 0x0001,
        C_FIND_RQ_CMD = 0x0020,
        C_MOVE_RQ_CMD = 0x0021,
        C_ECHO_RQ_CMD = 0x0030,
        N_EVENT_REPORT_RQ_CMD = 0x0100,
        N_ACTION_RQ_CMD = 0x0130,
        C_CANCEL_RQ_CMD = 0x0FFF,
    }
}
