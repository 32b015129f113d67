// Stand-in for the platform's data dictionary: attribute definitions by tag and object-type definitions by name.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IDataDictionary
    {
        string DataDictionaryIdVersion { get; }
        string DataDictionaryIdIssuer { get; }
        string DataDictionaryIdModality { get; }
        bool HasAttributeDefinition(uint tag);
        /// <summary>The definition of the tag, or null.</summary>
        IDataAttributeDefinition get_AttributeDefinition(uint tag);
        /// <summary>The definitions by tag: AttributeDefinition[tag] or AttributeDefinition(tag) (the code uses both forms of the indexed property), null for an unknown tag.</summary>
        dynamic AttributeDefinition { get; }
        bool HasObjectTypeDefinition(string dataObjectType);
        /// <summary>The definition of the object type (name compared ignoring case), or null.</summary>
        IDataObjectTypeDefinition GetObjectTypeDefinition(string dataObjectType);
        /// <summary>Every object-type definition of the dictionary (IDataObjectTypeDefinition items).</summary>
        System.Collections.IList AllObjectTypeDefinitions { get; }
        /// <summary>The object types a query of the SOP class can be matched against, or null for an unknown SOP class.</summary>
        System.Collections.IList GetObjectTypesForSOP(string sopClassUID);
    }
}
