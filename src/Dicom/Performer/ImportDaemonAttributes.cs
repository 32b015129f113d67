namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>
	/// Tags of the configuration of an import daemon (a DICOM SCP listener) that
	/// <see cref="PMSDICOMSCPPerformer"/> reads; <see cref="ConnectionAccepter"/> reads the same
	/// configuration by tag number.
	/// </summary>
	public enum ImportDaemonAttributes : uint
	{
		/// <summary>Name of the daemon, which the start list of the performer names.</summary>
		PerformerID = 0x30011001u,
		/// <summary>Id of the DICOM network repository (its port, host) that the daemon serves.</summary>
		CfgServicedDicomRepositoryId = 0x30011086u
	}
}
