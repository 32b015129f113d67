// Stand-in for the platform's view mode of normalized objects: full access shows every attribute the repository has, not only the cheap ones.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IViewMode
    {
        bool ModeFullAccess { get; set; }
    }
}
