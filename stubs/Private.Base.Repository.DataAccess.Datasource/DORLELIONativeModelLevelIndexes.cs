// Stand-in for the platform's native-model data source: indexes of the query/retrieve levels (top down) and of the root models.
namespace Zentevik.EvvaVex.Private.Base.Repository.DataAccess.Datasource
{
    public static class DORLELIONativeModelLevelIndexes
    {
        public const int PATIENT_LEVEL = 0;
        public const int STUDY_LEVEL = 1;
        public const int SERIES_LEVEL = 2;
        public const int IMAGE_LEVEL = 3;

        public const int PATIENT_ROOT = 0;
        public const int STUDY_ROOT = 1;
    }
}
