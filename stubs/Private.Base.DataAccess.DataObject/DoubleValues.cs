// Stand-in for the platform's Double attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DoubleValues : TypedAttributeValue<double>, IDouble, IDoubleArray
    {
        public DoubleValues(double[] values) : base(values) { }
    }
}
