// Stand-in for the platform's file-generation info: facts about the DICOM file about to be written (keyed by code), handed to the device that stores it.
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMFileGenerateInfo
    {
        IDictionary<int, string> FileInfo { get; set; }
    }
}
