namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Association sub states (indexes of DICOMAssociationStateConstants.assocSubstateStrings).
	/// </summary>
	public static class DICOMAssociationDefinitionConstants
	{
		/// <summary>"transport failure": the TCP/IP transport failed while associating.</summary>
		public const int stateTransportIOError = 10;
	}
}
