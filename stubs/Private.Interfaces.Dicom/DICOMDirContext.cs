// Stand-in for the platform's DICOMDIR open modes: build a new DICOMDIR, or use the existing one as is.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public enum DICOMDirContext
    {
        Explicit,
        build,
    }
}
