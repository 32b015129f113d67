// Stand-in for the platform's value range selector of attribute writes: which values of an attribute a write covers.
namespace Zentevik.EvvaVex.Public.Types
{
    public static class DataRange
    {
        /// <summary>All values (the -1 the writes take for "no single index").</summary>
        public const int All = -1;
    }
}
