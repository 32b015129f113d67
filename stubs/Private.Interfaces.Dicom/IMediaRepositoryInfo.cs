// Stand-in for the platform's removable-media service query: the state of a removable-media repository (media type, presence, blank or readable) as a data object.
using Zentevik.EvvaVex.Public.Types.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IMediaRepositoryInfo
    {
        BinaryDataObject GetRepositoryInfo(string repositoryId);
    }
}
