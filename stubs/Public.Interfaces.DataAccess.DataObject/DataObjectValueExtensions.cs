// Stand-in for the platform's single-value accessors of data objects: set one value, read a 16-bit value with a found flag.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DataObjectValueExtensions
    {
        public static void SetUInt16(this IDataObjectWriteAccess dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort value)
        {
            dataObject.SetUInt16(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        public static void SetString(this IDataObjectWriteAccess dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, string value)
        {
            dataObject.SetString(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        public static void SetUInt16(this IDataObjectAttributeModify dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort value)
        {
            ((IDataObjectWriteAccess)dataObject).SetUInt16(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        public static void SetString(this IDataObjectAttributeModify dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, string value)
        {
            ((IDataObjectWriteAccess)dataObject).SetString(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        /// <summary>The first 16-bit value of the attribute; found tells whether it is there.</summary>
        public static ushort GetUInt16Value(this IDataObject dataObject, uint tag, ref bool found)
        {
            found = dataObject.HasAttribute(tag);
            if (!found)
                return 0;
            ushort[] values = dataObject.GetUInt16(tag);
            found = values != null && values.Length > 0;
            return found ? values[0] : (ushort)0;
        }

        /// <summary>The first string value of the attribute, or null when it is absent.</summary>
        public static string GetStringValue(this IDataObject dataObject, uint tag)
        {
            string[] values = dataObject.HasAttribute(tag) ? dataObject.GetString(tag) : null;
            return values == null || values.Length == 0 ? null : values[0];
        }

        /// <summary>The first 16-bit value of the attribute, or 0 when it is absent.</summary>
        public static ushort GetUInt16Value(this IDataObject dataObject, uint tag)
        {
            bool found = false;
            return GetUInt16Value(dataObject, tag, ref found);
        }

        /// <summary>For objects that are both writable and attribute-modifiable.</summary>
        public static void SetUInt16<T>(this T dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort value) where T : IDataObjectWriteAccess, IDataObjectAttributeModify
        {
            ((IDataObjectWriteAccess)dataObject).SetUInt16(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        public static void SetString<T>(this T dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, string value) where T : IDataObjectWriteAccess, IDataObjectAttributeModify
        {
            ((IDataObjectWriteAccess)dataObject).SetString(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        /// <summary>With the representation given as an unsigned number.</summary>
        public static void SetUInt16(this IDataObjectWriteAccess dataObject, uint tag, uint dorlelioRepresentation, int dicomRepresentation, ushort value)
        {
            dataObject.SetUInt16(tag, (int)dorlelioRepresentation, dicomRepresentation, new[] { value });
        }

        public static void SetInt32(this IDataObjectWriteAccess dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, int value)
        {
            dataObject.SetInt32(tag, dorlelioRepresentation, dicomRepresentation, new[] { value });
        }
    }
}
