// Stand-in for the platform toolkit's tags of the DICOM overlay plane groups (60xx, PS3.3 C.9.2).
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class DicomOverlayTags
    {
        /// <summary>First overlay group; the overlays are the even groups 6000-601E (and up to 603C as the code checks).</summary>
        public const uint OVERLAY_BASE_GROUP = 0x6000u;
        /// <summary>Group the attributes of one overlay get when moved into an overlay plane object.</summary>
        public const uint OVERLAY_TAG_MASK = 0x6000u;
    }
}
