// Stand-in for the platform's cache of object-type kinship: whether a type is (a sub type of) another, and ordering of types by their depth in the type hierarchy.
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
    public static class IsKindOfCache
    {
        /// <summary>True when the definition or one of its super types is named type.</summary>
        public static bool IsKindOf(string type, IDataObjectTypeDefinition definition)
        {
            for (IDataObjectTypeDefinition d = definition; d != null; d = d.Super)
                if (string.Equals(d.Name, type, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>True when the data object is of the type or of a sub type of it.</summary>
        public static bool IsKindOf(string type, Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject dataObject)
        {
            return dataObject != null && dataObject.IsKindOfType(type);
        }

        /// <summary>Sorts the type names by their depth in the type hierarchy (roots first), names of one depth alphabetically.</summary>
        public static void SortOnHierarchyLevel(string[] objectTypes)
        {
            Array.Sort(objectTypes, (a, b) =>
            {
                int c = Depth(a).CompareTo(Depth(b));
                return c != 0 ? c : string.CompareOrdinal(a, b);
            });
        }

        private static int Depth(string type)
        {
            int depth = 0;
            for (IDataObjectTypeDefinition d = StandardDataDictionary.Instance.GetObjectTypeDefinition(type); d != null; d = d.Super) depth++;
            return depth;
        }
    }
}
