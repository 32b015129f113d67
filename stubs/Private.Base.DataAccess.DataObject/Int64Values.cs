// Stand-in for the platform's Int64 attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class Int64Values : TypedAttributeValue<long>, IInt64, IInt64Array
    {
        public Int64Values(long[] values) : base(values) { }
    }
}
