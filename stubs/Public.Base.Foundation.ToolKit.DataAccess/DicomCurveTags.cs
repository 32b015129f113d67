// Stand-in for the platform toolkit's tags of the retired DICOM curve groups (50xx, PS3.3 2004 C.10.2).
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class DicomCurveTags
    {
        /// <summary>First curve group; the curves are the even groups 5000-503C.</summary>
        public const uint CurveBaseGroup = 0x5000u;
        /// <summary>Group the attributes of one curve get when moved into a curve object.</summary>
        public const uint CurveTagMask = 0x5000u;
        /// <summary>Curve Label (5000,2500).</summary>
        public const uint CURVES = 0x50002500u;
    }
}
