using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A network connection that changes an object on its peer (N-SET, e.g. the state of a modality
	/// performed procedure step; isFinal for the last change); the peer's answer is read from the response properties.
	/// </summary>
	public interface IDICOMNSet
	{
		void Set(IDataObject dataObject, bool isFinal);

		IDataObject NSetResponseData { get; }

		ushort NSetResponseStatus { get; }
	}
}
