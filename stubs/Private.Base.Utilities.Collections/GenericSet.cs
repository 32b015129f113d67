// Stand-in for the platform's typed set collection.
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class GenericSet<T> : HashSet<T>
    {
        public GenericSet()
        {
        }

        public GenericSet(IEnumerable<T> items) : base(items)
        {
        }
    }
}
