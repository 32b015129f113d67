using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
    /// <summary>
    /// A data object of a DICOM medium that stands for a DICOMDIR directory record, possibly one
    /// that refers to a multi-referenced directory record.
    /// </summary>
    public interface IDICOMMediaHierarchicalDataObject
    {
        /// <summary>
        /// The directory record written for this object.
        /// </summary>
        IDataObject DirectoryRecord { get; }

        /// <summary>
        /// The multi-referenced directory record this object refers to, or null.
        /// </summary>
        IDICOMDirectoryRecordContainer MrdrRecordContainer { get; }
    }
}
