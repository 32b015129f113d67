// Stand-in for the platform's DICOM streaming of data objects: read meta header and data set from a byte stream, write them to one.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDataObjectDICOMStreaming
    {
        void ReadDataObject(IByteInputStream byteInputStream, IDataObjectModify metaHeader, IDataObjectModify dataSet);
        void ReadDataObject(IByteInputStream byteInputStream, IDataObjectModify metaHeader, IDataObjectModify dataSet, int pauseAtTag);
        void WriteMetaHeader(IByteOutputStream byteOutputStream, IDataObject metaHeader);
        void WriteDataObject(IByteOutputStream byteOutputStream, IDataObject metaHeader, IDataObject dataSet);
    }
}
