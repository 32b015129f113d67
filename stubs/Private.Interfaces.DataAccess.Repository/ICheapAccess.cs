// Stand-in for the platform's repository framework: whether full access to a repository's objects is cheap, and allowed at all.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface ICheapAccess
    {
        bool FullAccessCheap { get; }

        bool FullAccessAllowed { get; }
    }
}
