// Stand-in for the platform's dictionary accessor spelled as a method: the definition of a tag, or null.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public static class DataDictionaryAccess
    {
        public static IDataAttributeDefinition GetAttributeDefinition(this IDataDictionary dictionary, uint tag)
        {
            return dictionary.get_AttributeDefinition(tag);
        }
    }
}
