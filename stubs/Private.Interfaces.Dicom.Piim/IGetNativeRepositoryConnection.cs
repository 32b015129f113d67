// Stand-in for the platform's interface of a decorating repository connection that gives the native (device-level) connection it wraps.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IGetNativeRepositoryConnection
    {
        IDataRepositoryConnection NativeRepositoryConnection { get; }
    }
}
