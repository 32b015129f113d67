// Stand-in for the platform's repository client: the key (ROID) of a cache entry.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IStorableObjectKey
    {
        string ROID { get; }

        /// <summary>The entry under the key.</summary>
        IStorableObject StorableObject { get; }
    }
}
