// Stand-in for the platform's Byte attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class ByteValues : TypedAttributeValue<byte>, IByteArray
    {
        public ByteValues(byte[] values) : base(values) { }
    }
}
