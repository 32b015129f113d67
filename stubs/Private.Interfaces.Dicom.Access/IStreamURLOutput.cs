// Stand-in for the platform's write of a byte stream to a file by path, with or without a meta header in front.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IStreamURLOutput
    {
        void WriteStream(string filePath, IByteInputStream inputStream);
        void WriteStream(string filePath, IDataObject metaHeader, IByteInputStream inputStream);
    }
}
