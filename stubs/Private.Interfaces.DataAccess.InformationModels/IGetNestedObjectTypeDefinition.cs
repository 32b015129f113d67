// Stand-in for the platform dictionary's lookup of object types that only occur nested in sequences.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface IGetNestedObjectTypeDefinition
    {
        bool HasNestedObjectTypeDefinition(string dataObjectType);
        IDataObjectTypeDefinition GetNestedObjectTypeDefinition(string dataObjectType);
    }
}
