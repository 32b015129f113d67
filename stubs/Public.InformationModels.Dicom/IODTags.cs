// Stand-in for the platform's tags of the DICOM copy (IOD) in-params and repository settings; tags the code does not spell elsewhere (PRESCAN_FLAG, PREPARE_FOR_COMMIT, DICOM_COPY_PRESITE_COMPATIBLE) are chosen here in the private 0x3001 group.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class IODTags
    {
        /// <summary>In-param: id of the source repository (0x30012005).</summary>
        public const uint SOURCE_REPOSITORY_ID = 0x30012005;
        /// <summary>In-param: id of the target repository (0x30012001).</summary>
        public const uint TARGET_REPOSITORY_ID = 0x30012001;
        /// <summary>In-param: the ROIDs of the objects to copy (0x30012004).</summary>
        public const uint ROID = 0x30012004;
        /// <summary>In-param: id of the repository whose objects get the job status (0x30012003).</summary>
        public const uint PERFORMER_STATUS_TAG = 0x30012003;
        /// <summary>In-param or repository setting: home directory (0x30011024).</summary>
        public const uint HOME_DIR = 0x30011024;
        /// <summary>In-param: storage commitment transaction UID (Transaction UID, 0008,1195).</summary>
        public const uint TRANSACTION_UID = 0x00081195;
        /// <summary>In-param: "TRUE" (the default) to read all files first and propose their SOP classes and transfer syntaxes (chosen: 0x30012030).</summary>
        public const uint PRESCAN_FLAG = 0x30012030;
        /// <summary>Source setting: id of the repository that takes storage commitment responses (chosen: 0x30012031).</summary>
        public const uint PREPARE_FOR_COMMIT = 0x30012031;
        /// <summary>Source setting: "TRUE" to copy mixed series as the older sites did (chosen: 0x30012032).</summary>
        public const uint DICOM_COPY_PRESITE_COMPATIBLE = 0x30012032;
    }
}
