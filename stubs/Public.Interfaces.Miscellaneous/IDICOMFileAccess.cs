// Stand-in for the platform's file plug-in interface: opens a stored DICOM file for reading.
using System.IO;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IDICOMFileAccess
    {
        Stream GetReadableStream(string filePath);
    }
}
