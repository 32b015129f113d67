// Stand-in for the platform's interface of a component that keeps context objects by tag.
namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IContextAccess
    {
        object get_ContextObject(uint tag);
        void set_ContextObject(uint tag, object value);
    }
}
