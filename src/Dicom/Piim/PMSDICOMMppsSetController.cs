using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	public class PMSDICOMMppsSetController : PMSDICOMMppsController, IDICOMNSet
	{
		virtual public void Set(IDataObject mppsFrom, bool isFinal)
		{
			// The object type depends on isFinal, so a final update is filtered and verified
			// against a different attribute set than an in-progress one.
			IDataObject mppsObject = CreateMppsDataObject(mppsFrom,  isFinal ? "MppsSetFinal":"MppsSetInProgress");
			// Convert MPPS object, if required 
			mppsObject = ConvertMPPSObject(mppsObject, (IDataObjectFactory)nativeConnection);
			((IDICOMNSet)nativeConnection).Set(mppsObject, isFinal);
		}

		///   Gets the NSetResponse data.
		///
		/// <value>The NSetResponse data, (any NSetResponse attribute list)</value>
		virtual public IDataObject NSetResponseData
		{
			get
			{
				// This reads the response from the last Set call on the native connection.
				return ((IDICOMNSet)nativeConnection).NSetResponseData;
			}
		}

		/// <summary>Gets NSetResponse status.
		/// </summary>
		/// <value>The NSetResponse status.</value>
		virtual public ushort NSetResponseStatus
		{
			get
			{
				return ((IDICOMNSet)nativeConnection).NSetResponseStatus;
			}
		}
	}
}
