namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// The uses of an association (IDICOMAssociationContext.AssociationUsage).
	/// </summary>
	public static class AssociationContextConstants
	{
		/// <summary>Any use: every configured SOP class is proposed.</summary>
		public const string Default = "Default";
		public const string Store = "Store";
		public const string QueryRetrieve = "QueryRetrieve";
		public const string StorageCommit = "StorageCommit";
		public const string Print = "Print";
	}
}
