// Stand-in for the platform's DICOMDIR open modes: Explicit starts a new DICOMDIR, build writes one for the files present; an unset mode (0) reads the DICOMDIR that is there.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public enum DICOMDirContext
    {
        Explicit = 1,
        build = 2,
    }
}
