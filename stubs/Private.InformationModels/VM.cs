// Stand-in for the platform toolkit's value multiplicities: VM_1 passed where a DICOM representation is asked gives the DICOM OB code.
namespace Zentevik.EvvaVex.Private.InformationModels
{
    public static class VM
    {
        public const int VM_1 = 1;
    }
}
