// Stand-in for the platform's String attribute values (single and multi-valued).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class StringValues : TypedAttributeValue<string>, IString, IStringArray
    {
        public StringValues(string[] values) : base(values) { }
    }
}
