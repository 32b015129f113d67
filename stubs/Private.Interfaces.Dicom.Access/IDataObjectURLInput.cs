// Stand-in for the platform's read of a DICOM file by path: meta header and data set into the given objects.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDataObjectURLInput
    {
        IByteInputStream ReadDataObject(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet);
    }
}
