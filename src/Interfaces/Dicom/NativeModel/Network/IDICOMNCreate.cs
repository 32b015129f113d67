using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A network connection that creates an object on its peer (N-CREATE, e.g. a modality performed
	/// procedure step); the peer's answer is read from the response properties.
	/// </summary>
	public interface IDICOMNCreate
	{
		void Create(IDataObject dataObject);

		IDataObject NCreateResponseData { get; }

		ushort NCreateResponseStatus { get; }
	}
}
