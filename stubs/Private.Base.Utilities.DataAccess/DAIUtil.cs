// Stand-in for the platform's data-object helpers: typed reads and writes of single values and arrays on an IDataObject.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIUtil
    {
        /// <summary>Representations of bulk (pixel) data: the platform's bulk code (21) and DICOM OB (12).</summary>
        public const int DorlelioVr = 21, DCMVr = 12;

        /// <summary>Representation codes used when a helper writes a value without naming one.</summary>
        public const int DefaultRepresentation = 0;

        public static string[] GetStringArrayValue(IDataObject dataObject, uint tag)
        {
            return dataObject == null || !dataObject.HasAttribute(tag) ? null : dataObject.GetString(tag);
        }

        /// <summary>Sets the object ids (ROIDs) of the attribute (platform representation 18).</summary>
        public static void SetDataROIDArrayValue(IDataObject dataObject, uint tag, string[] roids)
        {
            dataObject.SetDataROID(tag, 18, -1, roids);
        }

        /// <summary>Adds to found every object, the given one or a sequence item at any depth below it, that holds the tag.</summary>
        public static void FindTagInNestedDataObjects(IDataObject dataObject, uint tag, System.Collections.IList found)
        {
            System.Collections.Generic.IDictionary<uint, System.Collections.Generic.IList<IDataObject>> byParent = null;
            FindTagInNestedDataObjects(dataObject, tag, ref byParent);
            foreach (System.Collections.Generic.IList<IDataObject> holders in byParent.Values)
                foreach (IDataObject holder in holders)
                    found.Add(holder);
        }

        /// <summary>The object ids (ROIDs) the attribute holds, or null when it is absent.</summary>
        public static string[] GetDataROIDArrayValue(IDataObject dataObject, uint tag)
        {
            return dataObject == null || !dataObject.HasAttribute(tag) ? null : dataObject.GetDataROID(tag);
        }

        /// <summary>The first string value of the attribute, or null when it is absent or empty.</summary>
        public static string GetStringValue(IDataObject dataObject, uint tag)
        {
            string[] values = GetStringArrayValue(dataObject, tag);
            return values == null || values.Length == 0 ? null : values[0];
        }

        /// <summary>The first string value of the attribute, or the default when it is absent or empty.</summary>
        public static string GetStringValue(IDataObject dataObject, uint tag, string defaultValue)
        {
            return GetStringValue(dataObject, tag) ?? defaultValue;
        }

        /// <summary>The first string value of the attribute (null when absent or empty); contained tells whether the attribute is there.</summary>
        public static string GetStringValue(IDataObject dataObject, uint tag, out bool contained)
        {
            contained = dataObject != null && dataObject.HasAttribute(tag);
            return GetStringValue(dataObject, tag);
        }

        public static void SetStringArrayValue(IDataObject dataObject, uint tag, string[] values)
        {
            // A new attribute is a multi-valued string (15) whose DICOM VR the object takes from its dictionary (-1).
            int d = dataObject.HasAttribute(tag) ? dataObject.GetDORLELIORepresentation(tag) : 15;
            int v = dataObject.HasAttribute(tag) ? dataObject.GetDICOMRepresentation(tag) : -1;
            dataObject.SetString(tag, d, v, values);
        }

        public static void SetStringValue(IDataObject dataObject, uint tag, string value)
        {
            SetStringArrayValue(dataObject, tag, value == null ? new string[0] : new[] { value });
        }

        /// <summary>Writes the number as the attribute's one string value (integer string, IS).</summary>
        public static void SetIntegerStringValue(IDataObject dataObject, uint tag, int value)
        {
            SetStringValue(dataObject, tag, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The first UInt16 value of the attribute; fails when it is absent or empty.</summary>
        public static ushort GetUInt16Value(IDataObject dataObject, uint tag)
        {
            ushort[] values = dataObject == null || !dataObject.HasAttribute(tag) ? null : dataObject.GetUInt16(tag);
            if (values == null || values.Length == 0)
                throw new Zentevik.EvvaVex.Public.Exceptions.NotPresentException("No UInt16 value under 0x" + tag.ToString("X8"));
            return values[0];
        }

        /// <summary>The platform representation of the attribute, or -1 when it is absent.</summary>
        public static int GetDORLELIOValueRepresentation(IDataObject dataObject, uint tag)
        {
            return dataObject.GetDORLELIORepresentation(tag);
        }

        /// <summary>The data objects (sequence items) the attribute holds, or null when it is absent.</summary>
        public static IDataObject[] GetDataObjectArrayValue(IDataObjectReadAccess dataObject, uint tag)
        {
            return dataObject == null || !dataObject.HasAttribute(tag) ? null : dataObject.GetDataObject(tag);
        }

        /// <summary>As GetDataObjectArrayValue(dataObject, tag); present tells whether the attribute is there.</summary>
        public static IDataObject[] GetDataObjectArrayValue(IDataObject dataObject, uint tag, ref bool present)
        {
            present = dataObject != null && dataObject.HasAttribute(tag);
            return present ? GetDataObjectArrayValue(dataObject, tag) : null;
        }

        public static IDataObject[] GetDataObjectArrayValue(IDataObject dataObject, uint tag)
        {
            return dataObject == null || !dataObject.HasAttribute(tag) ? null : dataObject.GetDataObject(tag);
        }

        public static IDataObject GetDataObjectValue(IDataObject dataObject, uint tag)
        {
            IDataObject[] values = GetDataObjectArrayValue(dataObject, tag);
            return values == null || values.Length == 0 ? null : values[0];
        }

        /// <summary>Sets the items of a sequence, with the representations the attribute or its dictionary entry has; a tag neither knows (a private one) becomes a data-object array (20) of DICOM VR SQ (17).</summary>
        public static void SetDataObjectArrayValue(IDataObject dataObject, uint tag, IDataObject[] values)
        {
            int dicomRepresentation = DicomRepresentation(dataObject, tag);
            dataObject.SetDataObject(tag, Representation(dataObject, tag, 20), dicomRepresentation < 0 ? 17 : dicomRepresentation, values);
        }

        public static void SetDataObjectValue(IDataObject dataObject, uint tag, IDataObject value)
        {
            SetDataObjectArrayValue(dataObject, tag, new[] { value });
        }

        /// <summary>The platform representation the attribute already has, else the one its dictionary entry gives, else the fallback.</summary>
        private static int Representation(IDataObject dataObject, uint tag, int fallback)
        {
            if (dataObject.HasAttribute(tag)) return dataObject.GetDORLELIORepresentation(tag);
            var definition = Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels.StandardDataDictionary.Instance.get_AttributeDefinition(tag);
            return definition == null ? fallback : definition.Representation;
        }

        private static int DicomRepresentation(IDataObject dataObject, uint tag)
        {
            if (dataObject.HasAttribute(tag)) return dataObject.GetDICOMRepresentation(tag);
            var definition = Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels.StandardDataDictionary.Instance.get_AttributeDefinition(tag);
            return definition == null ? -1 : definition.DICOMRepresentation;
        }

        private static T First<T>(T[] values, uint tag)
        {
            if (values == null || values.Length == 0)
                throw new Zentevik.EvvaVex.Public.Exceptions.NotPresentException("No value under 0x" + tag.ToString("X8"));
            return values[0];
        }

        public static short GetInt16Value(IDataObject dataObject, uint tag) { return First(dataObject.HasAttribute(tag) ? dataObject.GetInt16(tag) : null, tag); }
        /// <summary>Whether the list holds the string (ordinal comparison).</summary>
        public static bool ContainsString(System.Collections.IList list, string value)
        {
            foreach (object item in list)
                if (item is string && string.Equals((string)item, value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>All values of the attribute, or null when it is absent.</summary>
        public static int[] GetInt32ArrayValue(IDataObject dataObject, uint tag) { return dataObject.HasAttribute(tag) ? new System.Collections.Generic.List<int>(dataObject.GetInt32(tag)).ToArray() : null; }

        /// <summary>The first Int32 value of the attribute, 0 when it is absent (callers test a missing sub-status or frame count as 0).</summary>
        public static int GetInt32Value(IDataObject dataObject, uint tag) { bool found = false; return GetInt32Value(dataObject, tag, ref found); }
        /// <summary>The first Int32 value of the attribute; success tells whether there was one (0 when not).</summary>
        public static int GetInt32Value(IDataObject dataObject, uint tag, ref bool success)
        {
            int[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetInt32(tag) : null;
            success = values != null && values.Length > 0;
            return success ? values[0] : 0;
        }
        /// <summary>As GetInt32Value(dataObject, tag, ref success), with found as an out-argument (the tag taken as long: C# allows no overload that differs in out and ref alone).</summary>
        public static int GetInt32Value(IDataObject dataObject, long tag, out bool found)
        {
            found = false;
            return GetInt32Value(dataObject, (uint)tag, ref found);
        }
        /// <summary>The first UInt16 value of the attribute; found tells whether there was one (0 when not).</summary>
        /// <summary>The first 16-bit value of the attribute, or the default when it is absent or empty.</summary>
        public static ushort GetUInt16Value(IDataObject dataObject, uint tag, ushort defaultValue)
        {
            bool found = false;
            ushort value = dataObject == null ? (ushort)0 : GetUInt16Value(dataObject, tag, ref found);
            return found ? value : defaultValue;
        }

        public static ushort GetUInt16Value(IDataObject dataObject, uint tag, ref bool found)
        {
            ushort[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetUInt16(tag) : null;
            found = values != null && values.Length > 0;
            return found ? values[0] : (ushort)0;
        }

        /// <summary>The out form of GetUInt16Value(dataObject, tag, ref found). C# tells ref and out overloads apart only by another parameter, hence outForm (not used).</summary>
        public static ushort GetUInt16Value(IDataObject dataObject, uint tag, out bool found, bool outForm = true)
        {
            found = false;
            return GetUInt16Value(dataObject, tag, ref found);
        }

        /// <summary>The first UInt32 value of the attribute, or the default when it is absent or empty.</summary>
        public static uint GetUInt32Value(IDataObject dataObject, uint tag, uint defaultValue)
        {
            uint[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetUInt32(tag) : null;
            return values == null || values.Length == 0 ? defaultValue : values[0];
        }

        /// <summary>The first value of an integer attribute held in any integer or text (IS) representation; fails when it is absent.</summary>
        public static int GetIntegerValue(IDataObject dataObject, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, uint tag)
        {
            switch (dataObject.HasAttribute(tag) ? dataObject.GetDORLELIORepresentation(tag) : -1)
            {
                case 1: case 2: return GetInt16Value(dataObject, tag);
                case 3: case 4: return GetUInt16Value(dataObject, tag);
                case 5: case 6: return GetInt32Value(dataObject, tag);
                case 7: case 8: return (int)GetUInt32Value(dataObject, tag);
                case 15: case 16:
                    string text = GetStringValue(dataObject, tag);
                    if (text != null) return int.Parse(text.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
            }
            throw new Zentevik.EvvaVex.Public.Exceptions.NotPresentException("No integer value under 0x" + tag.ToString("X8"));
        }

        public static uint GetUInt32Value(IDataObject dataObject, uint tag) { return First(dataObject.HasAttribute(tag) ? dataObject.GetUInt32(tag) : null, tag); }

        /// <summary>The UInt16 values of the attribute, or null when it is absent.</summary>
        public static ushort[] GetUInt16ArrayValue(IDataObject dataObject, uint tag) { return dataObject.HasAttribute(tag) ? dataObject.GetUInt16(tag) : null; }

        /// <summary>The Double values of the attribute, or null when it is absent.</summary>
        public static double[] GetDoubleArrayValue(IDataObject dataObject, uint tag) { return dataObject.HasAttribute(tag) ? dataObject.GetDouble(tag) : null; }

        /// <summary>The value object of the attribute, or null when it is absent.</summary>
        public static IDataAttributeValue GetAttributeValue(IDataObject dataObject, uint tag) { return dataObject.HasAttribute(tag) ? dataObject.GetAttributeValue(tag) : null; }

        public static void SetInt32Value(IDataObject dataObject, uint tag, int value)
        {
            dataObject.SetInt32(tag, Representation(dataObject, tag, 5), DicomRepresentation(dataObject, tag), new[] { value });
        }

        public static void SetInt64Value(IDataObject dataObject, uint tag, long value)
        {
            dataObject.SetInt64(tag, Representation(dataObject, tag, 9), DicomRepresentation(dataObject, tag), new[] { value });
        }

        public static void SetUInt16Value(IDataObject dataObject, uint tag, ushort value)
        {
            dataObject.SetUInt16(tag, Representation(dataObject, tag, 3), DicomRepresentation(dataObject, tag), new[] { value });
        }

        public static void SetUInt16ArrayValue(IDataObject dataObject, uint tag, ushort[] values)
        {
            dataObject.SetUInt16(tag, Representation(dataObject, tag, 4), DicomRepresentation(dataObject, tag), values);
        }

        public static void SetBulkDataValue(IDataObject dataObject, uint tag, Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData value)
        {
            dataObject.SetBulkData(tag, DorlelioVr, DicomRepresentation(dataObject, tag), new[] { value });
        }

        public static void SetBulkDataValue(IDataObject dataObject, uint tag, Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData value, int dicomRepresentation)
        {
            dataObject.SetBulkData(tag, DorlelioVr, dicomRepresentation, new[] { value });
        }

        /// <summary>The first bulk data value of the attribute (bytes of an OB/OW value as in-memory bulk data), or null when it is absent or holds none.</summary>
        public static Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData GetBulkDataValue(IDataObject dataObject, uint tag)
        {
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetBulkData(tag) : null;
            if ((values == null || values.Length == 0) && dataObject != null && dataObject.HasAttribute(tag))
            {
                byte[] bytes = dataObject.GetByte(tag);    // an OB/OW value held as bytes serves as in-memory bulk data
                if (bytes != null)
                {
                    Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkData bulk = new Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkData();
                    bulk.Init(bytes);
                    return bulk;
                }
            }
            return values == null || values.Length == 0 ? null : values[0];
        }

        public static void SetUInt32Value(IDataObject dataObject, uint tag, uint value)
        {
            dataObject.SetUInt32(tag, Representation(dataObject, tag, 7), DicomRepresentation(dataObject, tag), new[] { value });
        }

        /// <summary>The object itself or the nearest object above it that has the attribute, or null.</summary>
        public static IDataObject FindTagInHierarchy(IDataObject dataObject, uint tag)
        {
            for (IDataObject d = dataObject; d != null; d = d is IHierarchicalDataObject ? ((IHierarchicalDataObject)d).Parent : null)
                if (d.HasAttribute(tag)) return d;
            return null;
        }

        /// <summary>The attribute's value on the object or the nearest object above it that has it, or null.</summary>
        public static IDataAttributeValue GetAttributeValueInHierarchy(IDataObject dataObject, uint tag)
        {
            IDataObject holder = FindTagInHierarchy(dataObject, tag);
            return holder == null ? null : holder.GetAttributeValue(tag);
        }

        /// <summary>The object itself or the nearest object above it that is of the type (or a sub type), or null.</summary>
        public static IHierarchicalDataObject FindObjectTypeInHierarchy(IHierarchicalDataObject dataObject, string objectType)
        {
            for (IHierarchicalDataObject d = dataObject; d != null; d = d.Parent)
                if (d.IsKindOfType(objectType)) return d;
            return null;
        }

        /// <summary>The attribute's value as text (see GetStringRepresentationOfValue(IDataAttributeValue)); "NULL" when the object has no such attribute.</summary>
        public static string GetStringRepresentationOfValue(IDataObject dataObject, uint tag)
        {
            if (dataObject == null || !dataObject.HasAttribute(tag)) return "NULL";
            return GetStringRepresentationOfValue(dataObject.GetAttributeValue(tag));
        }

        /// <summary>The value as text: one value as it is, several joined by a backslash; null for a value of no text form (bulk data).</summary>
        public static string GetStringRepresentationOfValue(IDataAttributeValue value)
        {
            if (value is IStringArray) return DAIToString.ComposeStringArrayAttributeValueToString((IStringArray)value);
            if (value is IString) return DAIToString.ComposeStringAttributeValueToString((IString)value);
            if (value is IUInt16Array) return DAIToString.ComposeUInt16ArrayAttributeValueToString((IUInt16Array)value);
            if (value is IUInt16) return DAIToString.ComposeUInt16AttributeValueToString((IUInt16)value);
            if (value is IInt16Array) return DAIToString.ComposeInt16ArrayAttributeValueToString((IInt16Array)value);
            if (value is IInt16) return DAIToString.ComposeInt16AttributeValueToString((IInt16)value);
            if (value is IUInt32Array) return DAIToString.ComposeUInt32ArrayAttributeValueToString((IUInt32Array)value);
            if (value is IUInt32) return DAIToString.ComposeUInt32AttributeValueToString((IUInt32)value);
            if (value is IInt32Array) return DAIToString.ComposeInt32ArrayAttributeValueToString((IInt32Array)value);
            if (value is IInt32) return DAIToString.ComposeInt32AttributeValueToString((IInt32)value);
            if (value is IInt64Array) return DAIToString.ComposeInt64ArrayAttributeValueToString((IInt64Array)value);
            if (value is IInt64) return DAIToString.ComposeInt64AttributeValueToString((IInt64)value);
            if (value is IDoubleArray) return DAIToString.ComposeDoubleArrayAttributeValueToString((IDoubleArray)value);
            if (value is IDouble) return DAIToString.ComposeDoubleAttributeValueToString((IDouble)value);
            if (value is ISingleArray) return DAIToString.ComposeSingleArrayAttributeValueToString((ISingleArray)value);
            if (value is ISingle) return DAIToString.ComposeSingleAttributeValueToString((ISingle)value);
            if (value is IByteArray) return DAIToString.ComposeByteArrayAttributeValueToString((IByteArray)value);
            if (value is Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.ArrayAttributeValue)
            {
                Array values = ((Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.ArrayAttributeValue)value).Values;
                if (values == null || values is IDataObject[] || values is Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData[]) return null;
                string[] texts = new string[values.Length];
                for (int i = 0; i < texts.Length; i++) texts[i] = System.Convert.ToString(values.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                return string.Join("\\", texts);
            }
            return null;
        }
    
        /// <summary>The DICOM representation of the attribute, or -1 when it is absent.</summary>
        public static int GetDicomValueRepresentation(IDataObject dataObject, uint tag)
        {
            return dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetDICOMRepresentation(tag) : -1;
        }

        /// <summary>The attribute, or null when it is absent.</summary>
        public static IDataAttribute GetAttribute(IDataObject dataObject, uint tag)
        {
            return dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetAttribute(tag) : null;
        }

        /// <summary>The first value of an integer attribute (see the dictionary overload).</summary>
        public static int GetIntegerValue(IDataObject dataObject, uint tag)
        {
            return GetIntegerValue(dataObject, null, tag);
        }

        /// <summary>Collects the objects that hold the tag: the object itself under key 0, and the items of each sequence (at any depth) under the tag of that sequence.</summary>
        public static void FindTagInNestedDataObjects(IDataObject dataObject, uint tag, ref System.Collections.Generic.IDictionary<uint, System.Collections.Generic.IList<IDataObject>> found)
        {
            if (found == null) found = new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.IList<IDataObject>>();
            FindTag(dataObject, 0u, tag, found);
        }

        private static void FindTag(IDataObject dataObject, uint parentTag, uint tag, System.Collections.Generic.IDictionary<uint, System.Collections.Generic.IList<IDataObject>> found)
        {
            if (dataObject == null) return;
            if (dataObject.HasAttribute(tag))
            {
                System.Collections.Generic.IList<IDataObject> list;
                if (!found.TryGetValue(parentTag, out list)) found[parentTag] = list = new System.Collections.Generic.List<IDataObject>();
                list.Add(dataObject);
            }
            foreach (uint t in dataObject.AttributeTags)
            {
                int r = dataObject.GetDORLELIORepresentation(t);
                if (r != 19 && r != 20) continue;
                IDataObject[] items = dataObject.GetDataObject(t);
                if (items != null) foreach (IDataObject item in items) FindTag(item, t, tag, found);
            }
        }

        /// <summary>The Int64 values of the attribute, or null when it is absent.</summary>
        public static long[] GetInt64ArrayValue(IDataObject dataObject, uint tag) { return dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetInt64(tag) : null; }

        /// <summary>The first Double value of the attribute; fails when it is absent or empty.</summary>
        public static double GetDoubleValue(IDataObject dataObject, uint tag) { return First(dataObject.HasAttribute(tag) ? dataObject.GetDouble(tag) : null, tag); }
        /// <summary>The first double value of the attribute; success tells whether there was one (0 when not).</summary>
        public static double GetDoubleValue(IDataObject dataObject, uint tag, ref bool success)
        {
            double[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetDouble(tag) : null;
            success = values != null && values.Length > 0;
            return success ? values[0] : 0;
        }

        public static void SetDoubleArrayValue(IDataObject dataObject, uint tag, double[] values)
        {
            dataObject.SetDouble(tag, Representation(dataObject, tag, 14), DicomRepresentation(dataObject, tag), values);
        }

        /// <summary>Sets a decimal string (DS) attribute: Double values with DICOM VR DS.</summary>
        public static void SetDoubleStringArrayValue(IDataObject dataObject, uint tag, double[] values)
        {
            dataObject.SetDouble(tag, 14, Zentevik.EvvaVex.Private.TypeCode.VR_Code.DS, values);
        }

        /// <summary>Sets a single-valued decimal string (DS) attribute.</summary>
        public static void SetDoubleStringValue(IDataObject dataObject, uint tag, double value)
        {
            dataObject.SetDouble(tag, 13, Zentevik.EvvaVex.Private.TypeCode.VR_Code.DS, new[] { value });
        }

        /// <summary>Sets a single string value with the DICOM VR given (its code in the standard VR table order).</summary>
        public static void SetStringValue(IDataObject dataObject, uint tag, string value, int dicomRepresentation)
        {
            dataObject.SetString(tag, Representation(dataObject, tag, 15), dicomRepresentation, new[] { value ?? "" });
        }

        /// <summary>All 32-bit values of the attribute, or null when it is absent.</summary>
        public static uint[] GetUInt32ArrayValue(IDataObject dataObject, uint tag)
        {
            return dataObject == null || !dataObject.HasAttribute(tag) ? null : dataObject.GetUInt32(tag);
        }



        /// <summary>The first Int16 value of the attribute; 0 with found false when it is absent or empty.</summary>
        public static short GetInt16Value(IDataObject dataObject, uint tag, ref bool found)
        {
            short[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetInt16(tag) : null;
            found = values != null && values.Length > 0;
            return found ? values[0] : (short)0;
        }

        /// <summary>The first Int32 value of the attribute, or the default when it is absent or empty.</summary>
        public static int GetInt32Value(IDataObject dataObject, uint tag, int defaultValue)
        {
            int[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetInt32(tag) : null;
            return values == null || values.Length == 0 ? defaultValue : values[0];
        }

        /// <summary>The first UInt32 value of the attribute; found tells whether there was one (0 when not).</summary>
        public static uint GetUInt32Value(IDataObject dataObject, uint tag, ref bool found)
        {
            uint[] values = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetUInt32(tag) : null;
            found = values != null && values.Length > 0;
            return found ? values[0] : 0u;
        }

        /// <summary>The bytes of an OB attribute, or null when it is absent.</summary>
        public static byte[] GetByteArrayValue(IDataObject dataObject, uint tag)
        {
            return dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetByte(tag) : null;
        }
    }
}
