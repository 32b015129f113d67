// Stand-in for the platform's tags of the DIMSE command elements (PS3.7 E.1, group 0000) and the query level.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMAttribute
    {
        public const uint DICOM_AFFECTED_SOP_CLASS_UID = 0x00000002u;
        public const uint DICOM_COMMAND_FIELD = 0x00000100u;
        public const uint DICOM_MESSAGE_ID = 0x00000110u;
        public const uint DICOM_MESSAGE_ID_BEING_RESPONDED_TO = 0x00000120u;
        public const uint DICOM_COMMAND_DATA_SET_TYPE = 0x00000800u;
        public const uint DICOM_STATUS = 0x00000900u;
        /// <summary>(0008,0052) Query/Retrieve Level</summary>
        public const uint DICOM_QUERY_RETRIEVE_LEVEL = 0x00080052u;
    }
}
