// Stand-in for the platform's value multiplicity names, passed as the DICOM representation of an attribute set without value.
namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class VM
    {
        public const int ONE = 1;
    }
}
