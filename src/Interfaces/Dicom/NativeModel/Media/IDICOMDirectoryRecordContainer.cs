using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
    /// <summary>
    /// Holds a multi-referenced directory record (MRDR) of a DICOMDIR and counts how many of the
    /// records that refer to it have been written.
    /// </summary>
    public interface IDICOMDirectoryRecordContainer
    {
        IDataObject DirectoryRecord { get; }

        int RefRecordsWrittenCount { get; set; }
    }
}
