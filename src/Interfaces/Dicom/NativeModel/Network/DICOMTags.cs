/*
 * Group 0000 constants name DIMSE command elements; the last, in group 0020, is a data set
 * identifier key rather than a command element.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Tags (group &lt;&lt; 16 | element) of the DIMSE command elements and identifiers the network services read and write.
	/// </summary>
	public static class DICOMTags
	{
		public const uint DICOM_AFFECTED_SOP_CLASS_UID = 0x00000002u;
		public const uint DICOM_COMMAND_FIELD = 0x00000100u;
		public const uint DICOM_MESSAGE_ID = 0x00000110u;
		public const uint DICOM_MESSAGE_ID_BEING_RESPONDED_TO = 0x00000120u;
		public const uint DICOM_MOVE_DESTINATION = 0x00000600u;
		public const uint DICOM_COMMAND_PRIORITY = 0x00000700u;
		public const uint DICOM_COMMAND_DATA_SET_TYPE = 0x00000800u;
		/// <summary>
		/// These four counts report sub-operation progress in C-MOVE responses; for example,
		/// 0x00001020 is group 0000, element 1020.
		/// </summary>
		public const uint DICOM_NUMBER_OF_REMAINING_SUB_OPERATIONS = 0x00001020u;
		public const uint DICOM_NUMBER_OF_COMPLETED_SUB_OPERATIONS = 0x00001021u;
		public const uint DICOM_NUMBER_OF_FAILED_SUB_OPERATIONS = 0x00001022u;
		public const uint DICOM_NUMBER_OF_WARNING_SUB_OPERATIONS = 0x00001023u;
		/// <summary>
		/// Has the same value as DICOMMediaAdministrationData.DICOM_STUDY_INSTANCE_UID_TAG.
		/// </summary>
		public const uint DICOM_STUDY_INSTANCE_UID = 0x0020000Du;
	}
}
