// Stand-in for the platform's sink of data objects (a DICOM stream or connection written one object at a time).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDataObjectOutput
    {
        void WriteDataObject(IDataObject dataObject);
    }
}
