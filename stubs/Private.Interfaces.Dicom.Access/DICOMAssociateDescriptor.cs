// Stand-in for the platform's DICOM upper-layer (PS3.8) PDU constants used to encode and decode A-ASSOCIATE PDUs.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public static class DICOMAssociateDescriptor
    {
        public const int PROTOCOL_VERSION = 0x0001;
        public const int ACCEPTANCE = 0;

        public const int ITEM_TYPE_APPLICATION_CONTEXT = 0x10;
        public const int ITEM_TYPE_PRESENTATION_CONTEXT_RQ = 0x20;
        public const int ITEM_TYPE_PRESENTATION_CONTEXT_AC = 0x21;
        public const int ITEM_TYPE_ABSTRACT_SYNTAX = 0x30;
        public const int ITEM_TYPE_TRANSFER_SYNTAX = 0x40;
        public const int ITEM_TYPE_USER_INFO = 0x50;
        public const int ITEM_TYPE_MAX_LENGTH = 0x51;
        public const int ITEM_TYPE_IMPLEMENT_CLASS_UID = 0x52;
        public const int ITEM_TYPE_ASYNC_OPERATIONS = 0x53;
        public const int ITEM_TYPE_SCP_SCU = 0x54;
        public const int ITEM_TYPE_IMPLEMENT_VERSION = 0x55;
    }
}
