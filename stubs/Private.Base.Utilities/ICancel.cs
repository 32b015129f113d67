// Stand-in for the platform's interface of a running piece of work that can be asked to cancel.
namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public interface ICancel
    {
        void CancelRequest();
    }
}
