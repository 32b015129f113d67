// Stand-in for the platform's log anonymization: in a deployment (setting Logging.anonymizeForDeployment) patient-identifying text is masked, else it passes unchanged.
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class PatientAnonymization
    {
        public static string AnonymizePatientInfoForDeployment(this string text)
        {
            if (text == null || !Wall.RootGetBoolean("Logging", "anonymizeForDeployment", false)) return text;
            return new string('*', text.Length);
        }

        /// <summary>The identifying DICOM attributes that anonymization replaces (after DICOM PS3.15 Annex E, basic profile): accession number, institution, physicians, operators, station, patient name, ID, birth date and time, sex, other IDs and names, age, size, weight, address, ethnic group, comments, study ID and the instance UIDs.</summary>
        public static readonly uint[] DicomAnonymizedAttributes =
        {
            0x00080018, 0x00080050, 0x00080080, 0x00080081, 0x00080090, 0x00081010, 0x00081040, 0x00081050, 0x00081070,
            0x00100010, 0x00100020, 0x00100030, 0x00100032, 0x00100040, 0x00101000, 0x00101001, 0x00101010, 0x00101020,
            0x00101030, 0x00101040, 0x00102160, 0x00104000, 0x0020000D, 0x0020000E, 0x00200010,
        };
    }
}
