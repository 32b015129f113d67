// Stand-in for the platform's UInt32 attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class UInt32Values : TypedAttributeValue<uint>, IUInt32, IUInt32Array
    {
        public UInt32Values(uint[] values) : base(values) { }
    }
}
