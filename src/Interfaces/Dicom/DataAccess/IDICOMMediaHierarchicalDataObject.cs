using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A data object of a DICOM medium that stands for a DICOMDIR directory record, possibly one
    /// that refers to a multi-referenced directory record.
    /// </summary>
    public partial interface IDICOMMediaHierarchicalDataObject : IPersistentDataObject
    {
        /// <summary>
        /// The directory record written for this object.
        /// </summary>
        IDataObject DirectoryRecord { get; set; }

        /// <summary>
        /// Offset of the directory record in the DICOMDIR stream.
        /// </summary>
        int DirectoryRecordOffset { get; set; }

        /// <summary>
        /// Order in which a record added since the DICOMDIR was read was added, -1 for a record
        /// read from the DICOMDIR.
        /// </summary>
        int AddIndex { get; set; }

        /// <summary>
        /// The multi-referenced directory record this object refers to, or null.
        /// </summary>
        IDICOMDirectoryRecordContainer MrdrRecordContainer { get; set; }
    }
}
