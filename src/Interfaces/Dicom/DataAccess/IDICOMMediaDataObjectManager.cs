using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// Reads the directory records of a DICOMDIR on demand and keeps ROIDs unique among them.
    /// </summary>
    public interface IDICOMMediaDataObjectManager
    {
        /// <summary>True when the record at this offset was renamed away from this ROID.</summary>
        bool IsRoidPresent(string roid, int offset);

        /// <summary>Gives a record whose ROID is already taken a new one and returns it.</summary>
        string GenerateNewRoid(DICOMMediaHierarchicalDataObject dataObject);
    }
}
