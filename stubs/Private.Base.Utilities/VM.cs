// Stand-in for the platform's value multiplicity names; passed where a DICOM representation is asked, ONE gives none (-1), so the dictionary's VR applies.
namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class VM
    {
        public const int ONE = -1;
    }
}
