// Stand-in for the platform's typed attribute values: picks the typed value class of an array of values.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public static class TypedAttributeValues
    {
        /// <summary>The typed value of the values by their element type (data objects as a data-object array); an untyped one for other types.</summary>
        public static IDataAttributeValue For(Array values)
        {
            // By the exact array type: the runtime takes a short[] for a ushort[] (int[] for uint[]) too.
            Type type = values == null ? null : values.GetType();
            if (values is string[]) return new StringValues((string[])values);
            if (type == typeof(byte[])) return new ByteValues((byte[])values);
            if (type == typeof(ushort[])) return new UInt16Values((ushort[])values);
            if (type == typeof(short[])) return new Int16Values((short[])values);
            if (type == typeof(uint[])) return new UInt32Values((uint[])values);
            if (type == typeof(int[])) return new Int32Values((int[])values);
            if (values is long[]) return new Int64Values((long[])values);
            if (values is float[]) return new SingleValues((float[])values);
            if (values is double[]) return new DoubleValues((double[])values);
            if (values is IDataObject[]) return new DataObjectArray((IDataObject[])values);
            return new ArrayAttributeValue(values);
        }
    }
}
