// Stand-in for the platform's text form of attribute values: single values as they are, several joined by a backslash as DICOM writes them.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIToString
    {
        private static string Join(IDataAttributeValue value, IEnumerable elements)
        {
            StringBuilder text = new StringBuilder();
            foreach (object element in elements)
            {
                if (text.Length > 0) text.Append('\\');
                text.Append(System.Convert.ToString(element, CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        public static string ComposeByteArrayAttributeValueToString(IByteArray value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeInt16AttributeValueToString(IInt16 value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeInt16ArrayAttributeValueToString(IInt16Array value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeUInt16AttributeValueToString(IUInt16 value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeUInt16ArrayAttributeValueToString(IUInt16Array value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeInt32AttributeValueToString(IInt32 value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeInt32ArrayAttributeValueToString(IInt32Array value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeUInt32AttributeValueToString(IUInt32 value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeUInt32ArrayAttributeValueToString(IUInt32Array value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeInt64AttributeValueToString(IInt64 value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeInt64ArrayAttributeValueToString(IInt64Array value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeSingleAttributeValueToString(ISingle value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeSingleArrayAttributeValueToString(ISingleArray value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeStringAttributeValueToString(IString value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeStringArrayAttributeValueToString(IStringArray value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeDataObjectArrayAttributeValueToString(IDataObjectArray value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
        public static string ComposeDoubleAttributeValueToString(IDouble value) { return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture); }
        public static string ComposeDoubleArrayAttributeValueToString(IDoubleArray value) { return Join(value, value.NrOfElements > 0 ? value.GetElementsRange(0, value.NrOfElements - 1) : new object[0]); }
    }
}
