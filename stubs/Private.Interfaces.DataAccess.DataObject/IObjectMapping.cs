// Stand-in for the platform interface of a dictionary that maps a query/retrieve information model (its root SOP class) to the object types of its levels.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IObjectMapping
    {
        /// <summary>The object type names (IString) of the model's levels, top level first.</summary>
        IList GetObjectTypesForSOP(string sopClassUID);
    }
}
