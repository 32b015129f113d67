// Stand-in for the platform's DICOM basic names: UIDs of the standard (PS3.6 annex A) by their names.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DicBasMN
    {
        public static class SOPClassUID
        {
            public const string PatientRootQueryRetrieveInformationModelFind_1_2_1_1 = "1.2.840.10008.5.1.4.1.2.1.1";
            public const string StudyRootQueryRetrieveInformationModelFind_1_2_2_1 = "1.2.840.10008.5.1.4.1.2.2.1";
        }
    }
}
