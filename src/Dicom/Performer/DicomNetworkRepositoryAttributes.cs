namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>
	/// Tags of the configuration of a DICOM network repository (a node) that
	/// <see cref="PMSDICOMSCPPerformer"/> reads: the same tags as <see cref="ConnectionAccepter"/>
	/// reads by number. Local and remote node share the tags.
	/// </summary>
	public enum DicomNetworkRepositoryAttributes : uint
	{
		PortNumber = 0x30011029u,
		LocalNodeIPAddress = 0x30011030u,
		RemoteNodeIPAddress = 0x30011030u,
		LocalNodeHostname = 0x30011031u,
		RemoteNodeHostname = 0x30011031u
	}
}
