// Stand-in for the platform toolkit's names of the object types that the DICOM conversion creates or checks.
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class DataObjectType
    {
        public const string CURVE = "Curve";
        public const string GRAPHIC_LAYER = "GraphicLayer";
        public const string OVERLAY_PLANE = "OverlayPlane";
        /// <summary>The DICOM-level type of presentation state composites.</summary>
        public const string PRESENTATION_COMPOSITE = "PRESENTATION";
    }
}
