// Stand-in for the platform's Int32 attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class Int32Values : TypedAttributeValue<int>, IInt32, IInt32Array
    {
        public Int32Values(int[] values) : base(values) { }
    }
}
