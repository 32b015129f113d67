// Stand-in for the platform's media events of a repository or connection: media inserted into or ejected from its drive.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IMediaEvents
    {
        event MediaEventHandler Inserted;
        event MediaEventHandler Ejected;
    }
}
