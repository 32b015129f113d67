using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// A service session: performs a list of requests as one session of N-ACTIONs.
    /// </summary>
    public interface IDICOMServiceSession
    {
        int Perform(IDataObjectArray requestArray);
    }
}
