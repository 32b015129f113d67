// Stand-in for the platform's Single attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class SingleValues : TypedAttributeValue<float>, ISingle, ISingleArray
    {
        public SingleValues(float[] values) : base(values) { }
    }
}
