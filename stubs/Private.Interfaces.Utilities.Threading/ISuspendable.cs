// Stand-in for the platform's threading: a worker that can be suspended and resumed.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Threading
{
    public interface ISuspendable
    {
        void Suspend();
        void Resume();
    }
}
