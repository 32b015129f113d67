// Stand-in for the platform's single string value (IString) as the data model hands out names, e.g. object type names.
namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class StringAttributeValue : ArrayAttributeValue, Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IString
    {
        public StringAttributeValue() : base(new string[] { null }) { }

        public StringAttributeValue(string value) : base(new[] { value }) { }

        /// <summary>A copy that is a single string value too.</summary>
        public override Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttributeValue Copy() { return new StringAttributeValue(Value); }

        public string Value
        {
            get { return (string)Values.GetValue(0); }
            set { Values = new[] { value }; }
        }
    }
}
