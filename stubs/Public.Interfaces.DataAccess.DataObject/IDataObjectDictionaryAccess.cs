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
        /// <summary>The representation codes of the attribute under the tag, as the object's dictionary gives them.</summary>
        int GetDORLELIORepresentation(uint tag);
        int GetDICOMRepresentation(uint tag);
    }
}
