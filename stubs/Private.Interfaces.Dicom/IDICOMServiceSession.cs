// Stand-in for the platform interface of a DICOM service session: performs a list of requests as one session of N-ACTIONs.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMServiceSession
    {
        int Perform(IDataObjectArray requestArray);
    }
}
