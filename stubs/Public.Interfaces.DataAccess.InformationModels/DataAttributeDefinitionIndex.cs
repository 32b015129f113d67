// Stand-in for the platform dictionary's indexed AttributeDefinition property: definitions looked up by tag, as index[tag] or index(tag).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public sealed class DataAttributeDefinitionIndex : System.Dynamic.DynamicObject
    {
        private readonly IDataDictionary dictionary;

        public DataAttributeDefinitionIndex(IDataDictionary dictionary) { this.dictionary = dictionary; }

        public IDataAttributeDefinition this[uint tag] { get { return dictionary.get_AttributeDefinition(tag); } }

        /// <summary>index(tag): the definition of the tag, or null.</summary>
        public override bool TryInvoke(System.Dynamic.InvokeBinder binder, object[] args, out object result)
        {
            result = dictionary.get_AttributeDefinition(System.Convert.ToUInt32(args[0]));
            return true;
        }

        /// <summary>index[tag] through a dynamic reference.</summary>
        public override bool TryGetIndex(System.Dynamic.GetIndexBinder binder, object[] indexes, out object result)
        {
            result = dictionary.get_AttributeDefinition(System.Convert.ToUInt32(indexes[0]));
            return true;
        }
    }
}
