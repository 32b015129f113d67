// Stand-in for the platform's texts of the DICOM upper-layer reject and abort fields (PS3.8 9.3.4, 9.3.8).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public static class DICOMUpperLayerConstants
    {
        public static readonly string[] rejectResultStrings =
            { "reserved", "rejected-permanent", "rejected-transient" };

        public static readonly string[] rejectSourceStrings =
            { "reserved", "DICOM UL service-user", "DICOM UL service-provider (ACSE related function)", "DICOM UL service-provider (Presentation related function)" };

        /// <summary>Reason texts indexed by reject source.</summary>
        public static readonly string[][] rejectReasonStringsForSource =
        {
            new string[] { "reserved" },
            new string[] { "reserved", "no-reason-given", "application-context-name-not-supported", "calling-AE-title-not-recognized", "reserved", "reserved", "reserved", "called-AE-title-not-recognized" },
            new string[] { "reserved", "no-reason-given", "protocol-version-not-supported" },
            new string[] { "reserved-0", "temporary-congestion", "local-limit-exceeded" }
        };

        public static readonly string[] abortSourceStrings =
            { "DICOM UL service-user (initiated abort)", "reserved", "DICOM UL service-provider (initiated abort)" };

        public static readonly string[] abortReasonStrings =
            { "reason-not-specified", "unrecognized-PDU", "unexpected-PDU", "reserved", "unrecognized-PDU-parameter", "unexpected-PDU-parameter", "invalid-PDU-parameter-value" };
    }
}
