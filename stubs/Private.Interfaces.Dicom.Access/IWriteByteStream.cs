// Stand-in for the platform interface of a connection that sends an already encoded data set as raw bytes on a presentation context.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IWriteByteStream
    {
        int PresContextId { set; }

        void WriteByteStream(IByteInputStream inputStream);
    }
}
