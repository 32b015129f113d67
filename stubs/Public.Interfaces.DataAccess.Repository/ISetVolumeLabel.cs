// Stand-in for the platform's interface that sets the volume label of the media a repository or device works on.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface ISetVolumeLabel
    {
        string VolumeLabel { set; }
    }
}
