// Stand-in for the platform interface of an SCP controller that is handed the request command it is to answer.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface ISCPController
    {
        IDataObject RequestCommand { set; }

        bool IsValidRequest(IDataObject request);
    }
}
