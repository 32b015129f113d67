// Stand-in for the platform's definition of a data-object type: its name, super type and attributes with their mandatoriness.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IDataObjectTypeDefinition
    {
        string Name { get; }
        /// <summary>The type this one specialises, or null.</summary>
        IDataObjectTypeDefinition Super { get; }
        /// <summary>The type of the level above in the object hierarchy (patient above study ...), or null.</summary>
        IDataObjectTypeDefinition Parent { get; }
        /// <summary>The types (IDataObjectTypeDefinition) of the level below, whose Parent this type is.</summary>
        IList Children { get; }
        /// <summary>The attribute definitions (IDataAttributeDefinition) of the type.</summary>
        IList AttributeDefinitions { get; }
        bool HasAttributeDefinition(uint tag);
        /// <summary>Whether the attribute is a query key of the type (its own or its super types' attributes).</summary>
        bool GetQueryable(uint tag);
        /// <summary>Mandatoriness of the attribute: 0 mandatory, 2 conditional, 4 optional.</summary>
        int GetMandatoriness(uint tag);
    }
}
