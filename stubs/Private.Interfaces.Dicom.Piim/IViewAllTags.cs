// Stand-in for the platform's switch that shows also the attributes the dictionary does not define for the object's type.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IViewAllTags
    {
        bool ShowAllTags { get; set; }
    }
}
