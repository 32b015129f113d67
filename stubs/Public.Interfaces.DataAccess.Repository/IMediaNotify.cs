// Stand-in for the platform's notification of a repository about a media event of its drive (1 inserted, else ejected).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IMediaNotify
    {
        void MediaEvent(object sender, int eventType);
    }
}
