// Stand-in for the platform's read of a DICOM file by path: meta header and data set into the given objects.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDataObjectURLInput
    {
        IByteInputStream ReadDataObject(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet);
        /// <summary>As ReadDataObject, stopping before the attribute with the tag pauseAtTag.</summary>
        IByteInputStream ReadDataObject(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet, uint pauseAtTag);
        /// <summary>Reads the meta header and the data set up to the pixel data, and closes the file.</summary>
        void ReadHeaderData(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet);
    }
}
