// Stand-in for the platform's media event callback: the sender and the kind of event (insert or eject code) of a removable-media drive.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public delegate void MediaEventHandler(object sender, int eventType);
}
