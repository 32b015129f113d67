// Stand-in for the platform toolkit's tag text formats.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public enum TagFormat
    {
        /// <summary>"gggg:eeee" in hexadecimal.</summary>
        Colon_Group_Element_Hex
    }
}
