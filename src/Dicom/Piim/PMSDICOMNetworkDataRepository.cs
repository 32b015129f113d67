using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	/// <summary> PMSDICOMNetworkDataRepository class implements a network repository.
	/// <seealso cref="IDataRepository">IDataRepository</seealso> 
	/// <seealso cref="IDataSink">IDataSink</seealso>
	/// <seealso cref="IDataSource">IDataSource</seealso></summary>
	///
	public class PMSDICOMNetworkDataRepository : PMSDICOMDataRepository, ISetTCPIPConnection, IRequestRoleReversal, IImportContext, IDataSink, IDICOMAssociationContext
	{
		/// <summary>The protected field that marks whether we are in the import context or not.</summary>
		protected bool inImportContext = false;

		/// <summary>The connection.</summary>
		internal ITCPIPNetworkConnection networkConnection;
		/// <summary>The SOP Class UID to which we want to indicate ScuScp Role Reversal.</summary>
		private string roleReversalSOPClassUID=null;

	
		/// <summary>Connect to this repository. Establish the connection between native level 
		/// repository and its connection when connect to it.
		/// </summary>
		/// <returns>The repository connection object if connection successful, otherwise null.</returns>
		override public IDataRepositoryConnection ConnectToRepository()
		{
			
			// The dictionary and native repository are built lazily, once, and reused on later
			// connects.
			if (dataDictionary == null)
				SetupDataDictionary();
			
			if (nativeRepository == null)
				SetupNativeLevelRepository();
			
			// Role reversal is requested on the native repository before the base class connects.
			if(roleReversalSOPClassUID != null && nativeRepository is IRequestRoleReversal)
			{
				((IRequestRoleReversal)nativeRepository).RequestScuScpRoleReversal(roleReversalSOPClassUID);
			}
			return base.ConnectToRepository();
		}

		#region IRequestRoleReversal Members

		/// <param name="sopClassUID">The SOP Class UID for which role reversal is requested.</param>
		virtual public void  RequestScuScpRoleReversal(string sopClassUID)
		{
			roleReversalSOPClassUID = sopClassUID;
		}

		#endregion

		/// <value>The TCPIP connection.</value>
		virtual public ITCPIPNetworkConnection TCPIPConnection
		{
			set
			{
				networkConnection = value;
			}
		}

		/// <summary>
		/// The TCP/IP connection and association context must be set before connecting. Setting
		/// either one later does not reach a native repository that already exists, except through
		/// AssociationUsage.
		/// </summary>
		protected override void SetupNativeLevelRepository()
		{
			base.SetupNativeLevelRepository();

			// A null networkConnection is passed on unchanged if TCPIPConnection was never set.
			if (nativeRepository is ISetTCPIPConnection)
			{
				((ISetTCPIPConnection)(nativeRepository)).TCPIPConnection = networkConnection;
			}
			if (nativeRepository is IDICOMAssociationContext)
			{
				((IDICOMAssociationContext)nativeRepository).AssociationUsage = associationContext;
			}
		}

		#region IImportContext Members

		/// <inheritdoc />
		virtual public bool ImportContext
		{	
			get
			{
				return inImportContext;
			}
			set
			{
				inImportContext = value;
			}
		}

		/// <inheritdoc />
		virtual public bool TransferInProgress
		{	
			get
			{
				// This always reports that no transfer is in progress. The setter is ignored.
				return false;
			}
			set
			{
			}
		}
		#endregion

		#region IAssociationContext Members

		/// <inheritdoc />
		protected string associationContext = AssociationContextConstants.Default;

		/// <inheritdoc />
		string IDICOMAssociationContext.AssociationUsage
		{
			set
			{
				associationContext = value;
				if (nativeRepository != null)
				{
					// This re-runs the setup so that the new context reaches the existing native
					// repository.
					SetupNativeLevelRepository();
				}
				else
				{
					IDICOMAssociationContext aca = nativeRepository as IDICOMAssociationContext;
					if (aca != null)
					{
						aca.AssociationUsage = value;
					}
				}
			}
		}
		#endregion

	}
}
