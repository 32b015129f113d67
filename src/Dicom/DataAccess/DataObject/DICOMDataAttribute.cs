using System;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// A DICOM data attribute. It holds its value in two forms: the encoded bytes as they were read
    /// from (or will be written to) a DICOM stream, and the decoded value object. Each form is made
    /// from the other when first asked for, so an attribute read from a stream is only decoded when
    /// its value is used, and one that is written without being changed keeps its bytes.
    /// </summary>
    public class DICOMDataAttribute : MarshalByRefObject, IDICOMDataAttribute, IDataAttributeWriteAccess,
        IDataAttributeModifyValue, IPkgDataAttribute, IDataObjectCreate, IConfigDICOMTransferSyntax
    {
        private const uint ItemTag = 0xFFFEE000u;
        private const uint ItemDelimitationTag = 0xFFFEE00Du;
        private const uint SequenceDelimitationTag = 0xFFFEE0DDu;
        private const int BulkDataRepresentation = 21;
        private const int SQRepresentation = 17;

        private uint tag;
        private int dorlelioRepresentation = -1;
        private int dicomRepresentation = -1;
        private IDataAttributeValue value;
        private byte[] dicomValue;
        private int dicomLength = -1;
        private int offsetInStream;
        private IDICOMTransferSyntax transferSyntax;
        private IDataDictionary dataDictionary;
        private IDataAttributeDefinition attributeDefinition;

        public DICOMDataAttribute()
        {
        }

        #region Creation of nested objects

        public virtual IDataObject CreateIDataObject()
        {
            return new DICOMDataObject();
        }

        public virtual IHierarchicalDataObject CreateIHierarchicalDataObject()
        {
            return new DICOMHierarchicalDataObject();
        }

        public virtual IHierarchicalDataObjectModify CreateIHierarchicalDataObjectModify()
        {
            return null;
        }

        public virtual IPersistentDataObject CreateIPersistentDataObject()
        {
            return new DICOMPersistentDataObject();
        }

        public virtual IDataAttribute CreateIDataAttribute()
        {
            return new DICOMDataAttribute();
        }

        #endregion

        #region Identity and representations

        /// <summary>
        /// Sets the tag and the dictionary; representations not yet set come from the tag's
        /// definition.
        /// </summary>
        public virtual void Init(uint tag, IDataDictionary dataDictionary)
        {
            this.tag = tag;
            this.dataDictionary = dataDictionary;
            if (attributeDefinition == null)
            {
                attributeDefinition = DAIDictionaryUtil.GetAttributeDefinition(tag, dataDictionary);
            }
            if (attributeDefinition != null)
            {
                if (dorlelioRepresentation == -1)
                {
                    dorlelioRepresentation = attributeDefinition.Representation;
                }
                if (dicomRepresentation == -1)
                {
                    dicomRepresentation = attributeDefinition.DICOMRepresentation;
                }
            }
        }

        public virtual uint Tag
        {
            get { return tag; }
        }

        public virtual ushort Group
        {
            get { return (ushort)(tag >> 16); }
        }

        public virtual ushort Element
        {
            get { return (ushort)(tag & 0xFFFF); }
        }

        public virtual int DORLELIORepresentation
        {
            get { return dorlelioRepresentation; }
            set { dorlelioRepresentation = value; }
        }

        public virtual int DICOMRepresentation
        {
            get { return dicomRepresentation; }
            set { dicomRepresentation = value; }
        }

        /// <summary>
        /// The definition of the tag; set explicitly for repeating groups, whose definition is
        /// found under the base group.
        /// </summary>
        public virtual IDataAttributeDefinition AttributeDefinition
        {
            get { return attributeDefinition; }
            set { attributeDefinition = value; }
        }

        /// <summary>
        /// The transfer syntax the encoded bytes are in. Encoded bytes held in another byte order
        /// or VR style are decoded with the old syntax before the new one is taken, so they are
        /// encoded again for the new one.
        /// </summary>
        public virtual IDICOMTransferSyntax TransferSyntax
        {
            get { return transferSyntax; }
            set
            {
                if (dicomValue != null && transferSyntax != null && value != null
                    && (transferSyntax.UseBigEndian != value.UseBigEndian || transferSyntax.UseExplicitVR != value.UseExplicitVR))
                {
                    if (this.value == null)
                    {
                        this.value = DecodeValue(dicomValue);
                    }
                    dicomValue = null;
                }
                transferSyntax = value;
            }
        }

        public virtual int OffsetInStream
        {
            get { return offsetInStream; }
            set { offsetInStream = value; }
        }

        #endregion

        #region Value and encoded value

        /// <summary>
        /// The decoded value, decoded from the encoded bytes on first use. Setting a value drops
        /// the encoded bytes.
        /// </summary>
        public virtual IDataAttributeValue Value
        {
            get
            {
                if (value == null && dicomValue != null)
                {
                    value = DecodeValue(dicomValue);
                }
                return value;
            }
            set
            {
                this.value = value;
                dicomValue = null;
                dicomLength = -1;
                // A text value's form decides the representation: one string (15) or several (16).
                if (value is IStringArray && dorlelioRepresentation == 15)
                {
                    dorlelioRepresentation = 16;
                }
                else if (value is IString && !(value is IStringArray) && dorlelioRepresentation == 16)
                {
                    dorlelioRepresentation = 15;
                }
            }
        }

        /// <summary>
        /// The encoded bytes, encoded from the value when not held. Setting bytes drops the
        /// decoded value.
        /// </summary>
        public virtual byte[] DICOMValue
        {
            get
            {
                // The bytes of a sequence as read hold its items in the form they came in (for
                // example with explicit lengths); a sequence is always encoded again from its
                // items, so its length form matches the header it is written with.
                if (dicomRepresentation == SQRepresentation && dicomValue != null)
                {
                    if (value == null)
                    {
                        value = DecodeValue(dicomValue);
                    }
                    dicomValue = null;
                }
                if (dicomValue == null && value != null)
                {
                    IDICOMDataAttributeValue codec = value as IDICOMDataAttributeValue;
                    if (codec == null)
                    {
                        throw new FailException("The value of " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " cannot be DICOM encoded");
                    }
                    // A string array without elements (no value) is a value of zero length.
                    dicomValue = value is IStringArray && value.NrOfElements == 0 ? new byte[0] : codec.Encode(dataDictionary, offsetInStream, EffectiveTransferSyntax(), dicomRepresentation);
                }
                return dicomValue;
            }
            set
            {
                dicomValue = value;
                this.value = null;
                dicomLength = value == null ? -1 : value.Length;
            }
        }

        /// <summary>
        /// The length of the encoded value: the length read for an item tag, the (even) size of
        /// bulk data, else the length of the encoded bytes.
        /// </summary>
        public virtual int DICOMLength
        {
            get
            {
                if (value == null && dicomValue == null)
                {
                    return dicomLength == -1 && tag != ItemTag ? 0 : dicomLength;
                }
                IBulkData bulk = value as IBulkData;
                if (bulk != null && dicomValue == null)
                {
                    return (int)((bulk.Size + 1) & ~1L);
                }
                byte[] bytes = DICOMValue;
                return bytes == null ? 0 : bytes.Length;
            }
            set
            {
                dicomLength = value;
            }
        }

        public virtual bool HasDecodedValue()
        {
            return value != null;
        }

        public virtual bool HasEncodedValue()
        {
            return dicomValue != null;
        }

        /// <summary>
        /// Drops the encoded bytes once the value is decoded, so the value is encoded again when
        /// written.
        /// </summary>
        public virtual void ForgetDICOMValue()
        {
            if (dicomValue != null && value == null)
            {
                value = DecodeValue(dicomValue);
            }
            dicomValue = null;
        }

        private IDICOMTransferSyntax EffectiveTransferSyntax()
        {
            if (transferSyntax != null)
            {
                return transferSyntax;
            }
            DICOMTransferSyntax explicitLittleEndian = new DICOMTransferSyntax();
            explicitLittleEndian.Init(true, false);
            return explicitLittleEndian;
        }

        private IDataAttributeValue DecodeValue(byte[] bytes)
        {
            IDataAttributeValue decoded = CreateValue(dorlelioRepresentation, dicomRepresentation);
            IDICOMDataAttributeValue codec = decoded as IDICOMDataAttributeValue;
            if (codec == null)
            {
                throw new FailException("No DICOM decoder for representation " + dorlelioRepresentation + " of " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag));
            }
            codec.Decode(bytes, dataDictionary, offsetInStream, EffectiveTransferSyntax(), dicomRepresentation);
            return decoded;
        }

        /// <summary>
        /// A new, empty value object for the platform representation; an unknown representation
        /// is taken from the DICOM VR (a sequence as an array of items, text as strings, anything else as bytes).
        /// </summary>
        protected virtual IDataAttributeValue CreateValue(int dorlelioRepresentation, int dicomRepresentation)
        {
            switch (dorlelioRepresentation)
            {
                case 1: return new DICOMInt16AttributeValue();
                case 2: return new DICOMInt16ArrayAttributeValue();
                case 3: return new DICOMUInt16AttributeValue();
                case 4: return new DICOMUInt16ArrayAttributeValue();
                case 5: return new DICOMInt32AttributeValue();
                case 6: return new DICOMInt32ArrayAttributeValue();
                case 7: return new DICOMUInt32AttributeValue();
                case 8: return new DICOMUInt32ArrayAttributeValue();
                case 9: return new DICOMInt64AttributeValue();
                case 10: return new DICOMInt64ArrayAttributeValue();
                case 11: return new DICOMSingleAttributeValue();
                case 12: return new DICOMSingleArrayAttributeValue();
                case 13: return new DICOMDoubleAttributeValue();
                case 14: return new DICOMDoubleArrayAttributeValue();
                case 15:
                case 17: return new DICOMStringAttributeValue();
                case 16:
                case 18: return new DICOMStringArrayAttributeValue();
                case 19: return (IDataAttributeValue)CreateIDataObject();
                case 20: return new DICOMDataObjectArray();
                case BulkDataRepresentation: return new DICOMBulkData();
                case 0:
                case 22: return new DICOMByteArrayAttributeValue();
            }
            switch (dicomRepresentation)
            {
                // A text VR: AE AS CS DA DS DT IS LO PN SH TM UI (e.g. a private attribute the dictionary does not know).
                case 0: case 1: case 3: case 4: case 5: case 6: case 9: case 10: case 14: case 15: case 20: case 21:
                    return new DICOMStringArrayAttributeValue();
            }
            return dicomRepresentation == SQRepresentation ? (IDataAttributeValue)new DICOMDataObjectArray() : new DICOMByteArrayAttributeValue();
        }

        public virtual void SetNoValue()
        {
            // A single number always holds one value; without a value it takes its array form with
            // no elements, so it is encoded with length 0 (an empty C-FIND key).
            bool single = dorlelioRepresentation >= 1 && dorlelioRepresentation <= 13 && dorlelioRepresentation % 2 == 1;
            Value = CreateValue(single ? dorlelioRepresentation + 1 : dorlelioRepresentation, dicomRepresentation);
            if (single)
            {
                FillArray(value, new byte[0]);
            }
            if (value is DICOMByteArrayAttributeValue)
            {
                ((DICOMByteArrayAttributeValue)value).Init(0);
            }
            else if (value is IStringArray)
            {
                ((IStringArray)value).Init(0);
            }
            else if (value is IInt16 || value is IUInt16 || value is IInt32 || value is IUInt32 || value is IInt64 || value is ISingle || value is IDouble)
            {
                // A single number has no empty form: no value is a value of length zero.
                Value = null;
            }
        }

        public virtual int NrOfElements
        {
            get
            {
                IDataAttributeValue v = Value;
                return v == null ? 0 : v.NrOfElements;
            }
        }

        public virtual int Size
        {
            get
            {
                IDataAttributeValue v = Value;
                return v is IPkgDataAttributeValue ? ((IPkgDataAttributeValue)v).Size : NrOfElements;
            }
        }

        #endregion

        #region Copying

        /// <summary>
        /// Takes tag, representations, definition, encoding context and a copy of the value (or of
        /// the encoded bytes) of another attribute.
        /// </summary>
        public virtual void InitFrom(IDataAttribute dataAttribute)
        {
            tag = dataAttribute.Tag;
            dorlelioRepresentation = dataAttribute.DORLELIORepresentation;
            dicomRepresentation = dataAttribute.DICOMRepresentation;
            DICOMDataAttribute other = dataAttribute as DICOMDataAttribute;
            if (other != null)
            {
                dataDictionary = other.dataDictionary;
                attributeDefinition = other.attributeDefinition;
                transferSyntax = other.transferSyntax;
                offsetInStream = other.offsetInStream;
                dicomLength = other.dicomLength;
                if (other.value == null && other.dicomValue != null)
                {
                    dicomValue = (byte[])other.dicomValue.Clone();
                    value = null;
                    return;
                }
            }
            IDataAttributeValue source = dataAttribute.Value;
            dicomValue = null;
            if (SetPlainValues(source))
            {
                return;
            }
            value = Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataAttribute.CopyOf(source);
        }

        /// <summary>
        /// Takes a copy of the other attribute's value; this attribute keeps its own tag,
        /// dictionary and representations.
        /// </summary>
        public virtual void CopyFrom(IDataAttribute dataAttribute)
        {
            if (dorlelioRepresentation == -1)
            {
                dorlelioRepresentation = dataAttribute.DORLELIORepresentation;
            }
            if (dicomRepresentation == -1)
            {
                dicomRepresentation = dataAttribute.DICOMRepresentation;
            }
            IDataAttributeValue source = dataAttribute.Value;
            if (SetPlainValues(source))
            {
                return;
            }
            Value = Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataAttribute.CopyOf(source);
        }

        /// <summary>
        /// A value of the platform's generic kind (an attribute of an object from another repository holds its values as
        /// a plain array) becomes the DICOM value of this attribute's representation (none when it holds no values); false
        /// for any other value.
        /// </summary>
        private bool SetPlainValues(IDataAttributeValue source)
        {
            var generic = source as Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.ArrayAttributeValue;
            Array plain = generic == null ? null : generic.Values;
            // A generic value without values: the attribute has no value (an empty element).
            if (generic != null && plain == null)
            {
                value = null;
                return true;
            }
            // By the exact element type: the runtime takes an int[] for a uint[] (short[] for ushort[]) too.
            Type element = plain == null ? null : plain.GetType().GetElementType();
            if (element == typeof(string)) String = (string[])plain;
            else if (plain is IDataObject[]) DataObject = (IDataObject[])plain;
            else if (element == typeof(ushort)) UInt16 = (ushort[])plain;
            else if (element == typeof(short)) Int16 = (short[])plain;
            else if (element == typeof(uint)) UInt32 = (uint[])plain;
            else if (element == typeof(int)) Int32 = (int[])plain;
            else if (element == typeof(long)) Int64 = (long[])plain;
            else if (element == typeof(float)) Single = (float[])plain;
            else if (element == typeof(double)) Double = (double[])plain;
            else if (element == typeof(byte)) Byte = (byte[])plain;
            else return false;
            return true;
        }

        #endregion

        #region Kind of attribute

        public virtual bool IsItemTagAttribute
        {
            get { return tag == ItemTag; }
        }

        public virtual bool IsDelimiterAttribute
        {
            get { return tag == ItemDelimitationTag; }
        }

        public virtual bool IsSequenceDelimiterAttribute
        {
            get { return tag == SequenceDelimitationTag; }
        }

        /// <summary>
        /// A group length attribute: element 0000 of its group.
        /// </summary>
        public virtual bool IsGroupLengthAttribute
        {
            get { return (tag & 0xFFFFu) == 0; }
        }

        /// <summary>
        /// Bulk data: the dictionary holds the attribute as bulk data (pixel data and the like).
        /// </summary>
        public virtual bool IsBulkDataAttribute
        {
            get { return dorlelioRepresentation == BulkDataRepresentation || value is IBulkData; }
        }

        /// <summary>
        /// A sequence whose items come from a record hierarchy instead of an array, so its
        /// encoding has to be built again each time it is written.
        /// </summary>
        public virtual bool IsBulkySequence
        {
            get
            {
                IDICOMHierarchicalAccess hierarchical = value as IDICOMHierarchicalAccess;
                return hierarchical != null && hierarchical.RootObject != null;
            }
        }

        /// <summary>
        /// A private creator element (gggg,0010)-(gggg,00FF) in an odd group.
        /// </summary>
        public virtual bool IsRecognitionCodeAttribute
        {
            get { return (Group & 1) != 0 && Element >= 0x0010 && Element <= 0x00FF; }
        }

        /// <summary>
        /// The private creator element that reserves this element's block: (gggg,00xx) for
        /// (gggg,xxyy); a creator element points to none (0), so that the encoder does not take a
        /// creator that comes before its block's elements for a missing one.
        /// </summary>
        public virtual uint RecognitionCodeTag
        {
            get
            {
                if (IsRecognitionCodeAttribute)
                {
                    return 0;
                }
                return (tag & 0xFFFF0000u) | (uint)(Element >> 8);
            }
        }

        /// <summary>
        /// Attributes that belong to the encoding rather than the data: group lengths, the
        /// length-to-end element (0008,0001) and private creator elements.
        /// </summary>
        public virtual bool IsSyntaxAttribute
        {
            get { return Element == 0 || tag == 0x00080001u || IsRecognitionCodeAttribute; }
        }

        #endregion

        #region Typed read access

        private T[] GetValues<T>()
        {
            IDataAttributeValue v = Value;
            if (v == null)
            {
                return null;
            }
            if (v is T)
            {
                return new T[] { (T)(object)v };
            }
            // A string array is also a single string (its first); read as the array it is.
            object scalar = v is IStringArray ? null : ScalarOf(v);
            if (scalar is T)
            {
                return new T[] { (T)scalar };
            }
            Array array = ArrayOf(v);
            return array as T[];
        }

        private static object ScalarOf(IDataAttributeValue v)
        {
            if (v is IInt16) return ((IInt16)v).Value;
            if (v is IUInt16) return ((IUInt16)v).Value;
            if (v is IInt32) return ((IInt32)v).Value;
            if (v is IUInt32) return ((IUInt32)v).Value;
            if (v is IInt64) return ((IInt64)v).Value;
            if (v is ISingle) return ((ISingle)v).Value;
            if (v is IDouble) return ((IDouble)v).Value;
            if (v is IString) return ((IString)v).Value;
            return null;
        }

        private static Array ArrayOf(IDataAttributeValue v)
        {
            int n = v.NrOfElements;
            if (v is IByteArray) return n == 0 ? new byte[0] : ((IByteArray)v).GetElementsRange(0, n - 1);
            if (v is IInt16Array) return n == 0 ? new short[0] : ((IInt16Array)v).GetElementsRange(0, n - 1);
            if (v is IUInt16Array) return n == 0 ? new ushort[0] : ((IUInt16Array)v).GetElementsRange(0, n - 1);
            if (v is IInt32Array) return n == 0 ? new int[0] : ((IInt32Array)v).GetElementsRange(0, n - 1);
            if (v is IUInt32Array) return n == 0 ? new uint[0] : ((IUInt32Array)v).GetElementsRange(0, n - 1);
            if (v is IInt64Array) return n == 0 ? new long[0] : ((IInt64Array)v).GetElementsRange(0, n - 1);
            if (v is ISingleArray) return n == 0 ? new float[0] : ((ISingleArray)v).GetElementsRange(0, n - 1);
            if (v is IDoubleArray) return n == 0 ? new double[0] : ((IDoubleArray)v).GetElementsRange(0, n - 1);
            if (v is IStringArray) return n == 0 ? new string[0] : ((IStringArray)v).GetElementsRange(0, n - 1);
            if (v is IDataObjectArray) return n == 0 ? new IDataObject[0] : ((IDataObjectArray)v).GetElementsRange(0, n - 1);
            return null;
        }

        public virtual byte[] Byte { get { return GetValues<byte>(); } set { SetArray(value, -1, 0, () => new DICOMByteArrayAttributeValue()); } }
        public virtual short[] Int16 { get { return GetValues<short>(); } set { SetArray(value, 1, 2, () => new DICOMInt16ArrayAttributeValue()); } }
        public virtual ushort[] UInt16 { get { return GetValues<ushort>(); } set { SetArray(value, 3, 4, () => new DICOMUInt16ArrayAttributeValue()); } }
        public virtual int[] Int32 { get { return GetValues<int>(); } set { SetArray(value, 5, 6, () => new DICOMInt32ArrayAttributeValue()); } }
        public virtual uint[] UInt32 { get { return GetValues<uint>(); } set { SetArray(value, 7, 8, () => new DICOMUInt32ArrayAttributeValue()); } }
        public virtual long[] Int64 { get { return GetValues<long>(); } set { SetArray(value, 9, 10, () => new DICOMInt64ArrayAttributeValue()); } }
        public virtual float[] Single { get { return GetValues<float>(); } set { SetArray(value, 11, 12, () => new DICOMSingleArrayAttributeValue()); } }
        public virtual double[] Double { get { return GetValues<double>(); } set { SetArray(value, 13, 14, () => new DICOMDoubleArrayAttributeValue()); } }
        public virtual string[] String { get { return GetValues<string>(); } set { SetArray(value, 15, 16, () => new DICOMStringArrayAttributeValue()); } }
        public virtual string[] DataROID { get { return GetValues<string>(); } set { SetArray(value, 17, 18, () => new DICOMStringArrayAttributeValue()); } }

        public virtual IDataObject[] DataObject
        {
            get { return GetValues<IDataObject>(); }
            set
            {
                // Items of a generic data object are copied into DICOM objects, which the DICOM writer can encode.
                IDataObject[] items = value;
                for (int i = 0; value != null && i < value.Length; i++)
                {
                    if (value[i] == null || value[i] is IDICOMDataObject) continue;
                    IDataObject item = CreateIDataObject();
                    ((IPkgDataObject)item).Init(value[i].Type, dataDictionary ?? DAIDictionaryUtil.DICOMDictionary);
                    ((IPkgDataObject)item).CopyFrom(value[i]);
                    if (items == value) items = (IDataObject[])value.Clone();
                    items[i] = item;
                }
                value = items;
                if (value != null && value.Length == 1 && dorlelioRepresentation == 19)
                {
                    Value = (IDataAttributeValue)value[0];
                    return;
                }
                SetArray(value, -1, 20, () => new DICOMDataObjectArray());
            }
        }

        public virtual IBulkData[] BulkData
        {
            get { return GetValues<IBulkData>(); }
            set
            {
                if (value != null && value.Length > 1)
                {
                    throw new FailException("Only one bulk data value per attribute");
                }
                Value = value == null || value.Length == 0 ? null : (IDataAttributeValue)value[0];
            }
        }

        #endregion

        #region Typed write access

        /// <summary>
        /// Stores the values: as a single value when the attribute's representation is the
        /// single-valued one, else as an array value; the representation is set when unknown.
        /// </summary>
        private void SetArray<T>(T[] values, int singleRepresentation, int arrayRepresentation, Func<IDataAttributeValue> createArray)
        {
            if (values == null)
            {
                Value = null;
                return;
            }
            if (dorlelioRepresentation == -1)
            {
                dorlelioRepresentation = values.Length == 1 && singleRepresentation != -1 ? singleRepresentation : arrayRepresentation;
            }
            if (dorlelioRepresentation == singleRepresentation && values.Length == 1)
            {
                IDataAttributeValue single = CreateValue(dorlelioRepresentation, dicomRepresentation);
                SetScalar(single, values[0]);
                Value = single;
                return;
            }
            // Not one value: the attribute becomes the array form, so its representation matches its value.
            if (dorlelioRepresentation == singleRepresentation && arrayRepresentation != -1)
            {
                dorlelioRepresentation = arrayRepresentation;
            }
            IDataAttributeValue array = dorlelioRepresentation == arrayRepresentation ? CreateValue(dorlelioRepresentation, dicomRepresentation) : createArray();
            FillArray(array, values);
            Value = array;
        }

        private static void SetScalar(IDataAttributeValue v, object x)
        {
            if (v is IInt16) ((IInt16)v).Value = (short)x;
            else if (v is IUInt16) ((IUInt16)v).Value = (ushort)x;
            else if (v is IInt32) ((IInt32)v).Value = (int)x;
            else if (v is IUInt32) ((IUInt32)v).Value = (uint)x;
            else if (v is IInt64) ((IInt64)v).Value = (long)x;
            else if (v is ISingle) ((ISingle)v).Value = (float)x;
            else if (v is IDouble) ((IDouble)v).Value = (double)x;
            else if (v is IString) ((IString)v).Value = (string)x;
        }

        private static void FillArray<T>(IDataAttributeValue v, T[] values)
        {
            int n = values.Length;
            object range = values;
            if (v is IByteArray) { ((IByteArray)v).Init(n); if (n > 0) ((IByteArray)v).SetElementsRange(0, n - 1, (byte[])range); }
            else if (v is IInt16Array) { ((IInt16Array)v).Init(n); if (n > 0) ((IInt16Array)v).SetElementsRange(0, n - 1, (short[])range); }
            else if (v is IUInt16Array) { ((IUInt16Array)v).Init(n); if (n > 0) ((IUInt16Array)v).SetElementsRange(0, n - 1, (ushort[])range); }
            else if (v is IInt32Array) { ((IInt32Array)v).Init(n); if (n > 0) ((IInt32Array)v).SetElementsRange(0, n - 1, (int[])range); }
            else if (v is IUInt32Array) { ((IUInt32Array)v).Init(n); if (n > 0) ((IUInt32Array)v).SetElementsRange(0, n - 1, (uint[])range); }
            else if (v is IInt64Array) { ((IInt64Array)v).Init(n); if (n > 0) ((IInt64Array)v).SetElementsRange(0, n - 1, (long[])range); }
            else if (v is ISingleArray) { ((ISingleArray)v).Init(n); if (n > 0) ((ISingleArray)v).SetElementsRange(0, n - 1, (float[])range); }
            else if (v is IDoubleArray) { ((IDoubleArray)v).Init(n); if (n > 0) ((IDoubleArray)v).SetElementsRange(0, n - 1, (double[])range); }
            else if (v is IStringArray) { ((IStringArray)v).Init(n); if (n > 0) ((IStringArray)v).SetElementsRange(0, n - 1, (string[])range); }
            else if (v is IDataObjectArray) { ((IDataObjectArray)v).Init(n); if (n > 0) ((IDataObjectArray)v).SetElementsRange(0, n - 1, (IDataObject[])range); }
            else throw new FailException("Values of type " + typeof(T).Name + " do not fit a " + v.GetType().Name);
        }

        #endregion

        public override string ToString()
        {
            return Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " " + Value;
        }
    }
}
