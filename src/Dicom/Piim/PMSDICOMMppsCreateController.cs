using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	/// <summary>This class encapsulates the functionality to perform an MPPS create
	/// to FSS.
	/// </summary>
	public class PMSDICOMMppsCreateController : PMSDICOMMppsController, IDICOMNCreate
	{
	
		virtual public void Create(IDataObject mppsFrom)
		{
			// The steps run in order: filter, verify, convert, send. Because conversion comes
			// after verification, the converted object is not checked again.
			IDataObject mppsObject = CreateMppsDataObject(mppsFrom, "MppsCreate");

			// Convert MPPS object, if required 
			mppsObject = ConvertMPPSObject(mppsObject, (IDataObjectFactory)nativeConnection);			
			((IDICOMNCreate)nativeConnection).Create(mppsObject);
		}
	
		///   Gets the NCreateResponse data.
		///
		/// <value>The NCreateResponse data, (any NSetResponse attribute list).</value>
		virtual public IDataObject NCreateResponseData
		{
			get
			{
				// This reads the response from the last Create call on the native connection.
				return ((IDICOMNCreate)nativeConnection).NCreateResponseData;
			}
		}

		/// <summary>Gets NCreateResponse status.
		/// </summary>
		/// <value>The numeric status of the NCreateResponse.</value>
		virtual public ushort NCreateResponseStatus
		{
			get
			{
				return ((IDICOMNCreate)nativeConnection).NCreateResponseStatus;
			}
		}
	}
}
