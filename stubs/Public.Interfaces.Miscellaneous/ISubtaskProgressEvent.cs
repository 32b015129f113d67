// Stand-in for the platform's interface of a job that reports the progress of its subtasks (e.g. each medium a burner writes).
namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface ISubtaskProgressEvent
    {
        event SubtaskProgressEventHandler SubtaskProgressChanged;
    }
}
