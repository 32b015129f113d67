using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An N-ACTION SCU (PS3.7 10.1.4): sends the action of a type on a SOP instance and keeps the response status.
    /// </summary>
    public interface IDICOMNActionSCU
    {
        int ActionTypeID { get; set; }

        void Action(IDataObject dataObject);

        ushort ResponseStatus { get; }
    }
}
