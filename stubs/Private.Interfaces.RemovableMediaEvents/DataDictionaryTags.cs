// Stand-in for the platform's tags of the removable-media export in-params, out-params and events; the code gives no values, so they are chosen here in the private 0x3001 group (0x30012040 on), TARGETREPOSITORY being the in-param target 0x30012001, STATUS and SUBSTATUS the performers' error code and sub-status.
namespace Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents
{
    public static class DataDictionaryTags
    {
        public const uint TARGETREPOSITORY = 0x30012001;
        public const uint MEDIUMTOWRITE = 0x30012040;
        // The export reads the status and sub-status of the performers it runs (ExportToVR, BurnMedia): the performer's
        // error code 0x3001144D and the transfer performer's sub-status 0x30011456.
        public const uint STATUS = 0x3001144D;
        public const uint SUBSTATUS = 0x30011456;
        public const uint EVENTSTATUS = 0x30012043;
        public const uint NUMVOLS = 0x30012044;
        public const uint BURNMEDIALABEL = 0x30012045;
        public const uint VIRTUALREPOSITORYID = 0x30012046;
        public const uint MANAGEMENT_DIR = 0x30012047;
        public const uint HIDDENVR = 0x30012048;
        public const uint COMPREASON = 0x30012049;
        public const uint DOCOMPLETIONDETAILS = 0x3001204A;
        public const uint CANCELED = 0x3001204B;
        public const uint SGCANCELED = 0x3001204C;
        public const uint ADDDERIVED = 0x3001204D;
        public const uint HIERARCHY_STUDY_ROIS = 0x3001204E;
        public const uint HIERARCHY_STACK_ROIS = 0x3001204F;
        public const uint INSIGHTPACSCOOKIEDATA = 0x30012050;
    }
}
