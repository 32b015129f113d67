// Stand-in for the platform's DICOM home-directory interface: the folder DICOM files and the DICOMDIR live in, and how a DICOMDIR is opened.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMHomeDir
    {
        string DICOMHomeDir { get; set; }
        DICOMDirContext DICOMDirOpenContext { set; }
    }
}
