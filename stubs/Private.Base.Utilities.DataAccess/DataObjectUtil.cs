// Stand-in for the platform's data-object helpers: values of any attribute as a plain array, and filling an object from another one.
using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DataObjectUtil
    {
        /// <summary>The values of an attribute of any data object as a plain array of their element type, or null.</summary>
        public static Array GetValues(IDataObjectReadAccess dataObject, uint tag)
        {
            Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject plain = dataObject as Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject;
            if (plain != null) return plain.GetValues(tag);
            ArrayAttributeValue array = dataObject.GetAttributeValue(tag) as ArrayAttributeValue;
            if (array != null) return array.Values;
            Func<Array>[] getters =
            {
                () => dataObject.GetDataObject(tag), () => dataObject.GetString(tag), () => dataObject.GetInt32(tag),
                () => dataObject.GetUInt32(tag), () => dataObject.GetUInt16(tag), () => dataObject.GetInt16(tag),
                () => dataObject.GetDouble(tag), () => dataObject.GetSingle(tag), () => dataObject.GetInt64(tag),
                () => dataObject.GetByte(tag), () => dataObject.GetBulkData(tag)
            };
            foreach (Func<Array> get in getters)
            {
                Array values;
                try { values = get(); } catch (Exception) { values = null; }
                if (values != null) return values;
            }
            return null;
        }

        /// <summary>Sets values of any element type through the typed setter (the exact array type: the runtime lets a uint[] pass as an int[]).</summary>
        public static void SetValues(IDataObjectWriteAccess dataObject, uint tag, int d, int v, Array values)
        {
            Type type = values == null ? null : values.GetType();
            if (values is IDataObject[]) dataObject.SetDataObject(tag, d, v, (IDataObject[])values);
            else if (values is IBulkData[]) dataObject.SetBulkData(tag, d, v, (IBulkData[])values);
            else if (type == typeof(byte[])) dataObject.SetByte(tag, d, v, (byte[])values);
            else if (type == typeof(short[])) dataObject.SetInt16(tag, d, v, (short[])values);
            else if (type == typeof(ushort[])) dataObject.SetUInt16(tag, d, v, (ushort[])values);
            else if (type == typeof(int[])) dataObject.SetInt32(tag, d, v, (int[])values);
            else if (type == typeof(uint[])) dataObject.SetUInt32(tag, d, v, (uint[])values);
            else if (type == typeof(long[])) dataObject.SetInt64(tag, d, v, (long[])values);
            else if (values is float[]) dataObject.SetSingle(tag, d, v, (float[])values);
            else if (values is double[]) dataObject.SetDouble(tag, d, v, (double[])values);
            else dataObject.SetString(tag, d, v, (string[])values);
        }

        /// <summary>Copies one attribute with its representations.</summary>
        public static void CopyAttribute(IDataObject source, IDataObject destination, uint tag)
        {
            SetValues(destination, tag, source.GetDORLELIORepresentation(tag), source.GetDICOMRepresentation(tag), GetValues(source, tag));
        }

        /// <summary>
        /// Fills target with the attributes of source that target's object type defines (all of them when the
        /// dictionary has no definition of the type); with filterUnknownTags, tags the dictionary does not know are left
        /// out. Sequences are filtered item by item into new objects (made through the broker) down to depth levels;
        /// below that they are copied as they are. Attributes target already has are kept.
        /// </summary>
        public static void FilterObject(IDataObject target, IDataObject source, bool filterUnknownTags, int depth, IBroker broker)
        {
            FilterObject(target, source, filterUnknownTags, false, depth, broker);
        }

        /// <summary>As FilterObject above; with overwrite, attributes target already has are replaced by the source's.</summary>
        public static void FilterObject(IDataObject target, IDataObject source, bool filterUnknownTags, bool overwrite, int depth, IBroker broker)
        {
            if (target == null || source == null) return;
            IGetDataDictionary holder = target as IGetDataDictionary;
            IDataDictionary dictionary = (holder == null ? null : holder.Dictionary) ?? DAIDictionaryUtil.PIIMDictionary;
            IDataObjectTypeDefinition definition = target.Type == null ? null : dictionary.GetObjectTypeDefinition(target.Type);
            foreach (uint tag in source.AttributeTags)
            {
                if (!overwrite && target.HasAttribute(tag)) continue;
                if (definition != null && !definition.HasAttributeDefinition(tag)) continue;
                if (filterUnknownTags && !dictionary.HasAttributeDefinition(tag)) continue;
                Array values = GetValues(source, tag);
                IDataObject[] items = values as IDataObject[];
                if (items != null && depth > 0)
                {
                    IDataObject[] filtered = new IDataObject[items.Length];
                    for (int i = 0; i < items.Length; i++)
                    {
                        filtered[i] = (IDataObject)broker.CreateInstance("IDataObject");
                        // An item takes the dictionary of the object it goes into, so its representations left unknown (-1) are the dictionary's.
                        var item = filtered[i] as Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataObject;
                        if (item != null && holder != null && holder.Dictionary != null) item.Init(items[i].Type, holder.Dictionary);
                        else filtered[i].Init(items[i].Type);
                        FilterObject(filtered[i], items[i], filterUnknownTags, overwrite, depth - 1, broker);
                    }
                    values = filtered;
                }
                SetValues(target, tag, source.GetDORLELIORepresentation(tag), source.GetDICOMRepresentation(tag), values);
            }
        }
        /// <summary>
        /// As FilterObject above with the attributes the filter leaves out removed from target afterwards (only those
        /// not in target before); deep filters sequences through all levels, otherwise they are copied as they are.
        /// </summary>
        public static void FilterObject(IDataObject target, IDataObject source, bool filterUnknownTags, bool overwrite, FilterAttribute filter, IBroker broker, bool deep)
        {
            bool hadEchoTime = target != null && target.HasAttribute(0x00180081u);
            FilterObject(target, source, filterUnknownTags, overwrite, deep ? int.MaxValue : 0, broker);
            if (filter == FilterAttribute.imageNotEchoTime && target != null && !hadEchoTime && target.HasAttribute(0x00180081u))
                ((IDataObjectWriteAccess)target).RemoveTag(0x00180081u);
        }
    }
}
