// Stand-in for the platform's media event kinds, with the codes a MediaEventHandler gets (1 insert, 2 eject).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public enum MediaEvent
    {
        INSERT = 1,
        EJECT = 2
    }
}
