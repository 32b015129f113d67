// Stand-in for the platform's file plug-in interface: opens several stored DICOM files for reading in one call.
using System.IO;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IDICOMFileAccessEx
    {
        Stream[] GetMultipleReadableStreams(string[] filePaths, int readChunkSize);
    }
}
