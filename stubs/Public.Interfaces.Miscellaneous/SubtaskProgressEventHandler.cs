// Stand-in for the platform's subtask progress event: the subtask's number and resource id, and its fraction done (0..1).
namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public delegate void SubtaskProgressEventHandler(object source, int subtaskId, string subtaskResourceId, float subtaskProgress);
}
