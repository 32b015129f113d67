// Stand-in for the platform's interface of a component that keeps context objects by tag (the code reaches it both as an indexer and as get_/set_ContextObject methods).
namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IContextAccess
    {
        object get_ContextObject(uint tag);
        void set_ContextObject(uint tag, object value);
        /// <summary>The same context objects as get_/set_ContextObject.</summary>
        object this[uint tag] { get; set; }
        void Remove(uint tag);
        void Clear();
        int Count { get; }
        uint[] Tags { get; }
        object[] Objects { get; }
        bool ContainsTag(uint tag);
        bool ContainsObject(object theObject);
    }
}
