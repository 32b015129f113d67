// Stand-in for the platform toolkit's two-letter names of the DICOM VRs, indexed by VR code.
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class DicomValueRepresentationStrings
    {
        public static readonly string[] dicomVRStrings =
        {
            "AE", "AS", "AT", "CS", "DA", "DS", "DT", "FL", "FD", "IS",
            "LO", "LT", "OB", "OW", "PN", "SH", "SL", "SQ", "SS", "ST",
            "TM", "UI", "UL", "UN", "US", "UT",
        };

        /// <summary>The VR code of a two-letter name, or -1.</summary>
        public static int IndexOf(string vr)
        {
            return System.Array.IndexOf(dicomVRStrings, vr);
        }
    }
}
