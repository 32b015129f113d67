// Stand-in for the platform's abort of media transfers: stops the reads and writes a connection has open.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IMediaAbort
    {
        void Abort();
    }
}
