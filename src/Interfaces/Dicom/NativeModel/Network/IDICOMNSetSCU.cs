using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An N-SET SCU (PS3.7 10.1.3): changes attributes of a SOP instance at the peer and keeps the response.
    /// </summary>
    public interface IDICOMNSetSCU
    {
        void NSet(IDataObject dataObject);

        IDataObject ResponseData { get; }

        ushort ResponseStatus { get; }
    }
}
