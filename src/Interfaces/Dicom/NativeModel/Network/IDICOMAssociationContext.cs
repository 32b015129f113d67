namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A network repository or connection told what its associations are for (one of
	/// AssociationContextConstants), so that only the SOP classes configured for that use are proposed.
	/// </summary>
	public interface IDICOMAssociationContext
	{
		string AssociationUsage { set; }
	}
}
