// Stand-in for the platform's attribute codec constants: VR codes in the DICOM VR table order (SH=15); the ACR-NEMA "other" VR OT has the code of UN (23).
namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class AttributeCodecConstant
    {
        public enum VR
        {
            SH = 15,
            OT = 23,
        }
    }
}
