// Stand-in for the platform's multi-format encoder interface: writes data objects in one file format to a byte stream or a file.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IMultiFormatStreamer
    {
        void Init(IByteOutputStream outputStream, IDataObject config);
        void Init(string fileName, IDataObject config);
        /// <summary>".png", ".txt" ...; null when the object's MIME type decides.</summary>
        string FileExtension { get; }
    }
}
