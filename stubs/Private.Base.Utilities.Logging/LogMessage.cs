// Stand-in for the platform's message codes that failures carry for the user interface (error code, then the code of the advice).
namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
    public static class LogMessage
    {
        /// <summary>The DICOM connectivity is in a state where the request cannot be done.</summary>
        public const int InvalidState_DICOM_Connectivity = 6;
        /// <summary>Advice: check the configuration data of the DICOM nodes.</summary>
        public const int CheckConfigurationData_DICOM_Connectivity = 4101;
    }
}
