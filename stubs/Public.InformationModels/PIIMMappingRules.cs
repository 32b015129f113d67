// Stand-in for the platform information model's rule that picks the type of a nested object among the types a sequence allows.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.InformationModels
{
    public static class PIIMMappingRules
    {
        /// <summary>The name of the first type (IDataObjectTypeDefinition) that defines every attribute of the object, or null.</summary>
        public static string SelectNestedObjectType(IList nestedObjectTypeDefinitions, IDataObject dataObject)
        {
            foreach (IDataObjectTypeDefinition definition in nestedObjectTypeDefinitions)
            {
                bool all = true;
                foreach (uint tag in dataObject.AttributeTags)
                {
                    if (!definition.HasAttributeDefinition(tag)) { all = false; break; }
                }
                if (all) return definition.Name;
            }
            return null;
        }
    }
}
