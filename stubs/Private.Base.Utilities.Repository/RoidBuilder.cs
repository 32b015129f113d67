// Stand-in for the platform's ROID builder: the separator between the parts of a chained object id (repository part, then the object's own id).
namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
    public static class RoidBuilder
    {
        public const string chainSeparator = "|";
    }
}
