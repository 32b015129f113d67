using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps
{
    /// <summary>
    /// An MPPS cache connection: keeps one object per ROID, replaced on Update, dropped on Remove.
    /// </summary>
    public interface IMppsUpdate
    {
        void Remove(IPersistentDataObject mppsData);

        void Update(IPersistentDataObject mppsData);
    }
}
