// Stand-in for the platform's interface of a resource (e.g. a file stream) that can be released while idle and is reopened on next use.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IDeactivate
    {
        void Deactivate();
    }
}
