// Stand-in for the platform's single-value writes of a data object: one value with an operation mode (REPLACE) and the default-value marker of its representation.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Types
{
    public static class SingleValueWrite
    {
        /// <summary>Replaces the attribute by the one string (representation 15, string).</summary>
        public static void SetString(this IDataObjectWriteAccess dataObject, uint tag, OperationMode mode, int defaultCharacter, string value)
        {
            dataObject.SetString(tag, 15, -1, new string[] { value });
        }

        /// <summary>Replaces the attribute by the one Int32 (representation 5).</summary>
        public static void SetInt32(this IDataObjectWriteAccess dataObject, uint tag, OperationMode mode, int defaultValue, int value)
        {
            dataObject.SetInt32(tag, 5, -1, new int[] { value });
        }
    }
}
