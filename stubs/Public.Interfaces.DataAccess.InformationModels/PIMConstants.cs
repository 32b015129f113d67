// Stand-in for the platform's patient information model constants: the DICOM tags of the model's attributes (values from the DICOM data dictionary).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public static class PIMConstants
    {
        public const uint SOP_CLASS = 0x00080016;
        public const uint SOP_INSTANCE = 0x00080018;
        public const uint SERIES_MODALITY = 0x00080060;
        public const uint REF_SOP_INSTANCE = 0x00081155;
        public const uint TRANSACTION_UID = 0x00081195;
        public const uint FAILED_SOP_SQ = 0x00081198;
        public const uint REF_SOP_SQ = 0x00081199;
        public const uint PATIENT_NAME = 0x00100010;
        public const uint PATIENT_ID = 0x00100020;
        public const uint OTHER_PATIENT_IDS = 0x00101000;
        public const uint STUDY_INSTANCE_UID = 0x0020000D;

        // The service session (a print or reconstruction request sent with a transfer): private attributes of the request.
        public const uint ServiceSequence = 0x30017001;
        public const uint RequestID = 0x30017002;
        public const uint RequestType = 0x30017003;
        public const uint RequestSelectedObjects = 0x30017004;
        public const uint ReconstructionType = 0x30017005;
        public const uint ImageSequenceTo = 0x30017006;
        public const uint SubFailureType = 0x3001201C;
        public const uint RelatedSOPInstanceUid = 0x00080018;
        public const uint SOPClassUID = 0x00080016;

        // The request types a service session serves.
        public const string ReconstructionService = "RECONSTRUCTION";
        public const string PrintService = "PRINT";

        // The object type names a service session tells apart.
        public const string Image_DOTName = "IMAGE";
        public const string PresentationState_DOTName = "PresentationState";

        // The sub-failure types a service session reports (0: no failure).
        public const short NoDatastoreObjectsTransferred = 1;
        public const short NotAllDatastoreObjectsTransferred = 2;
        public const short NoConnectionAvailable = 3;
        public const short GeneralClassificationUnspecified = 4;
        public const short ProtocolErrorRecoverable = 5;
        public const short ImplementationConventionNotObserved = 6;
        public const short InvalidParameterValue = 7;
    }
}
