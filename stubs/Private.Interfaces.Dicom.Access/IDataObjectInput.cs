// Stand-in for the platform's source of data objects (a DICOM stream or connection read one object at a time).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDataObjectInput
    {
        /// <summary>Reads the next data object's attributes into dataObject.</summary>
        void ReadDataObject(IDataObjectModify dataObject);
    }
}
