// Stand-in for the platform's association uses (AssociationUsage values; TransferPerformerDelegate and DICOMPrintSCU name them in Private.Interfaces.DataAccess.Repository).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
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
