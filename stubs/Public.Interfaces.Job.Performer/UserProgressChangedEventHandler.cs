// Stand-in for the platform's performer user-progress callback (fraction done, 0..1).
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public delegate void UserProgressChangedEventHandler(object source, float value);
}
