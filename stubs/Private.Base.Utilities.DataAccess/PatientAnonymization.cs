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
    }
}
