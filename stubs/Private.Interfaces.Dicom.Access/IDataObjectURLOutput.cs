// Stand-in for the platform's write of a DICOM file by path: meta header and data set.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDataObjectURLOutput
    {
        void WriteDataObject(string filePath, IDataObject metaHeader, IDataObject dataSet);
    }
}
