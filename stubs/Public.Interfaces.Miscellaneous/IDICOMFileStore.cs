// Stand-in for the platform's file plug-in interface: creates a stored DICOM file for writing.
using System.Collections.Generic;
using System.IO;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IDICOMFileStore
    {
        Stream GetWritableStream(IDictionary<int, string> indicativeFileInfo, out string actualFilePath);
        string FinalizeStream(string fileName);
    }
}
