// Stand-in for the platform's native-model data source: the DICOM query/retrieve tags it names (PS3.4 annex C, PS3.6).
namespace Zentevik.EvvaVex.Private.Base.Repository.DataAccess.Datasource
{
    public static class DORLELIONativeModelTags
    {
        public const uint QUERY_RETRIEVE_LEVEL = 0x00080052;
        public const uint RETRIEVE_AE_TITLE = 0x00080054;
        public const uint MODALITY = 0x00080060;
        public const uint STUDY_INSTANCE_UID = 0x0020000D;
        public const uint NR_OF_RELATED_PATIENT_STUDIES = 0x00201200;
        public const uint NR_OF_RELATED_PATIENT_SERIES = 0x00201202;
        public const uint NR_OF_RELATED_PATIENT_IMAGES = 0x00201204;
        public const uint NUMBER_OF_STUDY_RELATED_SERIES = 0x00201206;
        public const uint NUMBER_OF_STUDY_RELATED_INSTANCES = 0x00201208;
        public const uint NUMBER_OF_SERIES_RELATED_INSTANCES = 0x00201209;
    }
}
