// Stand-in for the platform toolkit's tags of the DICOM presentation state graphic annotation and layer modules (PS3.3 C.10.5, C.10.7).
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class DicomPresentationStateTags
    {
        public const uint GRAPHIC_ANNOTATION_SEQUENCE = 0x00700001u;
        public const uint TEXT_OBJECT_SEQUENCE = 0x00700008u;
        public const uint GRAPHIC_OBJECT_SEQUENCE = 0x00700009u;
        public const uint GRAPHIC_LAYER_ORDER = 0x00700062u;
    }
}
