// Stand-in for the platform interface of a dictionary factory of a DICOM network node: takes the SOP classes negotiated with the peer.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMNetworkDataDictionaryFactory : IDICOMGetDataDictionary
    {
        IList SupportedSOPs { set; }
    }
}
