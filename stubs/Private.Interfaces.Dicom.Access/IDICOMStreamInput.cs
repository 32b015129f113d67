// Stand-in for the platform's stream reads of DICOM files: the meta header, and a byte stream positioned after it or at an offset.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMStreamInput
    {
        int ReadMetaHeader(string fileName, IDataObject metaHeader);
        IByteInputStream GetByteInputStream(string fileName, int offset);
        /// <summary>As GetByteInputStream, the file opened for reading only.</summary>
        IByteInputStream GetByteInputStreamReadOnly(string fileName, int offset);
        IByteInputStream ReadMetaHeaderAndStream(string fileName, IDataObject metaHeader);
    }
}
