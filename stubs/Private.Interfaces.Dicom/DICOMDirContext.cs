// Stand-in for the platform's DICOMDIR open modes: Explicit starts a new DICOMDIR, build writes one for the files present; no mode (null) reads the DICOMDIR that is there.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public sealed class DICOMDirContext
    {
        public static readonly DICOMDirContext Explicit = new DICOMDirContext("Explicit");
        public static readonly DICOMDirContext build = new DICOMDirContext("build");

        private readonly string name;

        private DICOMDirContext(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
