// Stand-in for the platform dictionary's indexed AttributeDefinition property: definitions looked up by tag.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public sealed class DataAttributeDefinitionIndex
    {
        private readonly IDataDictionary dictionary;

        public DataAttributeDefinitionIndex(IDataDictionary dictionary) { this.dictionary = dictionary; }

        public IDataAttributeDefinition this[uint tag] { get { return dictionary.get_AttributeDefinition(tag); } }
    }
}
