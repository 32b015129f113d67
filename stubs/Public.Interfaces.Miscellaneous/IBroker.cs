// Stand-in for the platform's broker interface: creates the class registered for an alias in one context.
namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IBroker
    {
        string ContextName { get; }
        object CreateInstance(string alias);
    }
}
