// Stand-in for the platform's UInt16 attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class UInt16Values : TypedAttributeValue<ushort>, IUInt16, IUInt16Array
    {
        public UInt16Values(ushort[] values) : base(values) { }
    }
}
