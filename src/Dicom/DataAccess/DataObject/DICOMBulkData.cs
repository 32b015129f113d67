using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	/// <summary>
	/// Bulk data has no inline value; reading and writing go through the bulk data object, so both
	/// codec methods always fail.
	/// </summary>
	public class DICOMBulkData : BulkData, IDICOMDataAttributeValue
	{
	    /// <summary>
	    /// Throwing, not ignoring, makes a codec path that reaches bulk data fail right away
	    /// instead of writing an empty value.
	    /// </summary>
	    public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
		{
			// Decoding a bulk data element is special; the Decode is not encapsulated in this object
			// but in the underlying BulkDataAccessor object.

			throw new FailException("Don't Encode/Decode BulkData (access only the BulkData object)");
		}

		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
		{
			throw new FailException("Don't Encode/Decode BulkData (access only the BulkData object)");
		}
	}
}
