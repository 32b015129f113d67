// Stand-in for the platform's DICOM connection constants: the results of a service session's Perform and the reconstruction types it serves.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public static class DICOMConnectionConstants
    {
        public const int Success = 0;
        public const int EV_NAME_INVALID_ERROR = 1;
        public const int EV_IDENTITY_ERROR = 2;
        public const int EV_CONNECTION_FAILED_ERROR = 3;
        public const int EV_CONNECTION_BROKEN_ERROR = 4;
        public const int EV_OPERATION_DECLINED_ERROR = 5;
        public const int EV_ASSOC_PROTOCOL_ERROR = 6;
        public const int EV_ASSOC_PEER_NOTSPECIFIED = 7;
        public const int EV_SVC_ROI_NOT_IMAGE_ERROR = 8;

        public const string ReconstructionTypeBolusChase = "BOLUSCHASE";
        public const string ReconstructionTypeColon = "COLON";
        public const string ReconstructionTypeSpine = "SPINE";
    }
}
