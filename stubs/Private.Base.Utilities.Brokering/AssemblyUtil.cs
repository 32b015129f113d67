// Stand-in for the platform's type lookup by full class name across the loaded assemblies.
using System;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
    public static class AssemblyUtil
    {
        /// <summary>The type of the given full name from any loaded assembly or one beside the program.</summary>
        public static Type GetType(string typeName)
        {
            Type type = Broker.ResolveType(typeName);
            if (type == null)
            {
                throw new FailException("Class '" + typeName + "' not found");
            }
            return type;
        }
    }
}
