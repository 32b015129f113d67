// Stand-in for the platform interface of a network connection that sorts incoming messages by command type (N-EVENT-REPORTs apart from other replies).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMMultiplexedNetworkConnection
    {
        /// <summary>Reads the next command of the type (with its data set, if any).</summary>
        void ReadCommandDataPairWithType(ushort requestType, IDataObjectModify commandObject, IDataObjectModify dataObject);

        /// <summary>Stops the reading so that waiting readers return.</summary>
        void Interrupt();
    }
}
