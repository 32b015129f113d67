// Stand-in for the platform's DICOM defaults: the character set used where a configured mapping names none.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public static class DICOMGlobals
    {
        public const string DefaultCharacterSetNameToUse = "ISO_IR 100";
    }
}
