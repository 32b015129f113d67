// Stand-in for the platform's Int16 attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class Int16Values : TypedAttributeValue<short>, IInt16, IInt16Array
    {
        public Int16Values(short[] values) : base(values) { }
    }
}
