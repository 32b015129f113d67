// Stand-in for the platform's PIIM layer: a repository that gives the native DICOM repository below it.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IGetDICOMRepository
    {
        IDataRepository NativeRepository { get; }
    }
}
