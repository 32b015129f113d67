// Stand-in for the platform's access from a data object to the dictionary definitions of its type and attributes.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectDictionaryAccess
    {
        IDataObjectTypeDefinition ObjectTypeDefinition { get; }
        /// <summary>Definition of the attribute the object holds under the tag, or null.</summary>
        IDataAttributeDefinition GetAttributeDefinition(uint tag);
        string GetName(uint tag);
    }
}
