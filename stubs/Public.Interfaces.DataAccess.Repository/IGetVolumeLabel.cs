// Stand-in for the platform's volume-label interface: the label of the media a repository or device works on.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IGetVolumeLabel
    {
        string VolumeLabel { get; }
    }
}
