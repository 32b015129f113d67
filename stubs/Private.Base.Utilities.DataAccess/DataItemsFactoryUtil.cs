// Stand-in for the platform's factory helpers of data items: creation through a broker and typed setters (DICOM VR left to the object, -1).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DataItemsFactoryUtil
    {
        /// <summary>A new data attribute of the family the broker context (the default one when null) registers under "IDataAttribute".</summary>
        public static IDataAttribute CreateIDataAttribute(IBroker broker)
        {
            return (IDataAttribute)(broker ?? Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.DefaultContext)).CreateInstance("IDataAttribute");
        }

        /// <summary>A new string value: of the family the broker context registers under "IString", a plain one when no context is given.</summary>
        public static IString CreateIString(IBroker broker)
        {
            if (broker == null) return new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.StringAttributeValue();
            return (IString)broker.CreateInstance("IString");
        }

        /// <summary>The broker context of the DICOM data model ("DICOM").</summary>
        public static IBroker DicomContext
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DICOM"); }
        }

        /// <summary>The broker context of the platform's view of ACR-NEMA MOD data ("DORLELIO_ACRNEMA_MOD").</summary>
        public static IBroker DorlelioACRNEMAModContext
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DORLELIO_ACRNEMA_MOD"); }
        }

        /// <summary>A new, uninitialised data object of the family the broker context (the default one when null) registers under "IDataObject".</summary>
        public static IDataObject CreateIDataObject(IBroker broker)
        {
            return (IDataObject)(broker ?? Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.DefaultContext)).CreateInstance("IDataObject");
        }

        /// <summary>A new, uninitialised data object of the default broker context.</summary>
        public static IDataObject CreateIDataObject()
        {
            return CreateIDataObject((IBroker)null);
        }

        /// <summary>A copy of the data object made through its read access: a new object of the broker context, on the dictionary when one is given, initialised from it; null for null.</summary>
        public static IDataObject CopyDataObjectViaReadAccess(IDataObject source, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, string brokerContext)
        {
            if (source == null) return null;
            IDataObject copy = CreateDataObject(source.Type, dictionary, brokerContext);
            copy.InitFrom(source);
            return copy;
        }

        /// <summary>A shallow copy: a new object of the broker context with the source's attributes (nested objects and bulk data shared); null for null.</summary>
        public static IDataObject ShallowCopyDataObject(IDataObject source, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, string brokerContext)
        {
            return CopyDataObjectViaReadAccess(source, dictionary, brokerContext);
        }

        /// <summary>A new data object of the type, made by the broker context's "IDataObject" registration, on the dictionary when one is given; a null context is DEFAULT.</summary>
        public static IDataObject CreateDataObject(string dataObjectType, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, string brokerContext)
        {
            IDataObject dataObject = (IDataObject)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(brokerContext ?? "DEFAULT").CreateInstance("IDataObject");
            if (dictionary != null && dataObject is Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataObject)
            {
                ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataObject)dataObject).Init(dataObjectType, dictionary);
                return dataObject;
            }
            if (dictionary != null && dataObject is Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISetDictionary)
                ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISetDictionary)dataObject).Dictionary = dictionary;
            dataObject.Init(dataObjectType);
            return dataObject;
        }

        public static void SetIInt16(IDataObjectWriteAccess dataObject, uint tag, short value)
        {
            dataObject.SetInt16(tag, 1, -1, new[] { value });
        }

        public static void SetIUInt32(IDataObjectWriteAccess dataObject, uint tag, uint value)
        {
            dataObject.SetUInt32(tag, 7, -1, new[] { value });
        }

        public static void SetIUInt16(IDataObjectWriteAccess dataObject, uint tag, ushort value)
        {
            dataObject.SetUInt16(tag, 3, -1, new[] { value });
        }

        public static void SetIUInt16Array(IDataObjectWriteAccess dataObject, uint tag, ushort[] values)
        {
            dataObject.SetUInt16(tag, 4, -1, values);
        }

        public static void SetIInt32(IDataObjectWriteAccess dataObject, uint tag, int value)
        {
            dataObject.SetInt32(tag, 5, -1, new[] { value });
        }

        public static void SetIString(IDataObjectWriteAccess dataObject, uint tag, string value)
        {
            dataObject.SetString(tag, 15, -1, new[] { value });
        }

        public static void SetIDoubleArray(IDataObjectWriteAccess dataObject, uint tag, double[] values)
        {
            dataObject.SetDouble(tag, 14, -1, values);
        }

        public static void SetIDataROIDArray(IDataObjectWriteAccess dataObject, uint tag, string[] values)
        {
            dataObject.SetDataROID(tag, 18, -1, values);
        }

        public static void SetIDataObject(IDataObjectWriteAccess dataObject, uint tag, IDataObject value)
        {
            dataObject.SetDataObject(tag, 20, -1, new[] { value });
        }


        /// <summary>A new persistent data object of the family the broker context registers under "IPersistentDataObject".</summary>
        public static IPersistentDataObject CreateIPersistentDataObject(IBroker broker)
        {
            return (IPersistentDataObject)broker.CreateInstance("IPersistentDataObject");
        }

        /// <summary>A new hierarchical data object of the family the broker context registers under "IHierarchicalDataObject".</summary>
        public static IHierarchicalDataObject CreateIHierarchicalDataObject(IBroker broker)
        {
            return (IHierarchicalDataObject)broker.CreateInstance("IHierarchicalDataObject");
        }


        /// <summary>A new (in-memory) bulk data item of the kind the broker context registers under "IBulkData".</summary>
        /// <summary>An in-memory bulk data item holding the bytes; the broker, when given, makes the "IBulkData" item.</summary>
        public static IBulkData CreateIBulkData(byte[] bytes, IBroker broker)
        {
            Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkData bulk = broker == null
                ? new Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkData()
                : (Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkData)broker.CreateInstance("IBulkData");
            bulk.Init(bytes);
            return bulk;
        }

        public static IBulkData CreateIBulkData(IBroker broker)
        {
            return (IBulkData)broker.CreateInstance("IBulkData");
        }


        /// <summary>A new data object of the type, made by the broker as "IDataObject"; initialised with the dictionary where the object takes one. (Generic so that a call with a null broker context picks the string overload.)</summary>
        public static IDataObject CreateDataObject<TBroker>(string type, IDataDictionary dictionary, TBroker broker) where TBroker : IBroker
        {
            IDataObject dataObject = (IDataObject)broker.CreateInstance("IDataObject");
            IPkgDataObject pkg = dataObject as IPkgDataObject;
            if (pkg != null) pkg.Init(type, dictionary);
            else dataObject.Init(type);
            return dataObject;
        }

        /// <summary>A new, empty attribute of the broker context's "IDataAttribute" family for the tag, on the dictionary, with the representations given (-1 leaves the dictionary's).</summary>
        public static IDataAttribute CreateDataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, string objectType, IDataDictionary dictionary, string brokerContext)
        {
            IDataAttribute attribute = CreateIDataAttribute(Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(brokerContext));
            IPkgDataAttribute pkg = attribute as IPkgDataAttribute;
            if (pkg != null)
            {
                pkg.Init(tag, dictionary);
                if (dorlelioRepresentation >= 0) pkg.DORLELIORepresentation = dorlelioRepresentation;
                if (dicomRepresentation >= 0) pkg.DICOMRepresentation = dicomRepresentation;
            }
            return attribute;
        }

        /// <summary>The broker alias of the value class of each platform representation (1 Int16, 2 Int16 array ... 15 String, 16 String array, 21 bulk data).</summary>
        private static readonly string[] valueAliases = { null, "IInt16", "IInt16Array", "IUInt16", "IUInt16Array", "IInt32", "IInt32Array", "IUInt32", "IUInt32Array",
            "IInt64", "IInt64Array", "ISingle", "ISingleArray", "IDouble", "IDoubleArray", "IString", "IStringArray", "IDataROID", "IDataROIDArray", "IDataObject", "IDataObjectArray", "IBulkData" };

        /// <summary>A new, empty value of the platform representation, made by the broker context's registration for it.</summary>
        public static IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation, uint tag, string objectType, IDataDictionary dictionary, string brokerContext)
        {
            if (dorlelioRepresentation <= 0 || dorlelioRepresentation >= valueAliases.Length)
                throw new Zentevik.EvvaVex.Public.Exceptions.FailException("No value class for representation " + dorlelioRepresentation + " of 0x" + tag.ToString("X8"));
            return (IDataAttributeValue)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(brokerContext).CreateInstance(valueAliases[dorlelioRepresentation]);
        }

        /// <summary>A copy of the data object: of the broker context's family when one is given, else of the source's own class; on the dictionary when one is given; null for null.</summary>
        public static IDataObject CopyDataObject(IDataObject source, IDataDictionary dictionary, string brokerContext)
        {
            if (source == null) return null;
            if (brokerContext != null) return CopyDataObjectViaReadAccess(source, dictionary, brokerContext);
            IDataObject copy = (IDataObject)System.Activator.CreateInstance(source.GetType());
            if (dictionary != null && copy is IPkgDataObject) ((IPkgDataObject)copy).Init(source.Type, dictionary);
            copy.InitFrom(source);
            return copy;
        }

        /// <summary>As below; no broker.</summary>
        public static void CopyAttributesViaReadAccess(IDataObjectReadAccess source, IDataObjectWriteAccess destination, IDataObjectAttributeModify modify, uint[] tags, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            CopyAttributesViaReadAccess(source, destination, modify, tags, dictionary, null);
        }

        /// <summary>
        /// Copies the listed attributes that source has into destination (through modify when given, else the typed
        /// setters), with their representations; the dictionary, when given, supplies the representations of
        /// attributes whose source gives none. The broker is not needed for plain values.
        /// </summary>
        public static void CopyAttributesViaReadAccess(IDataObjectReadAccess source, IDataObjectWriteAccess destination, IDataObjectAttributeModify modify, uint[] tags, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, IBroker broker)
        {
            if (source == null || destination == null || tags == null) return;
            foreach (uint tag in tags)
            {
                if (!source.HasAttribute(tag)) continue;
                int d = source.GetDORLELIORepresentation(tag), v = source.GetDICOMRepresentation(tag);
                Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataAttributeDefinition definition =
                    dictionary == null || d >= 0 && v >= 0 ? null : dictionary.get_AttributeDefinition(tag);
                if (definition != null)
                {
                    if (d < 0) d = definition.Representation;
                    if (v < 0) v = definition.DICOMRepresentation;
                }
                System.Array values = DataObjectUtil.GetValues(source, tag);
                if (modify != null)
                    modify.SetAttributeValue(tag, d, v, new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.ArrayAttributeValue(values));
                else
                    DataObjectUtil.SetValues(destination, tag, d, v, values);
            }
        }
    
        public static void SetIUInt32Array(IDataObjectWriteAccess dataObject, uint tag, uint[] values)
        {
            dataObject.SetUInt32(tag, 8, -1, values);
        }

        public static void SetIDataObjectArray(IDataObjectWriteAccess dataObject, uint tag, IDataObject[] values)
        {
            dataObject.SetDataObject(tag, 20, -1, values);
        }

        public static void SetIDataObjectArray(IDataObjectWriteAccess dataObject, uint tag, IDataObjectArray values)
        {
            dataObject.SetDataObject(tag, 20, -1, values == null ? new IDataObject[0] : values.GetElementsRange(0, values.NrOfElements - 1));
        }

        /// <summary>A new, empty data-object array of the broker's "IDataObjectArray" registration (the plain array when it has none).</summary>
        public static IDataObjectArray CreateIDataObjectArray(IBroker broker)
        {
            if (broker is Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker && ((Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker)broker).IsRegistered("IDataObjectArray"))
                return (IDataObjectArray)broker.CreateInstance("IDataObjectArray");
            return new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObjectArray();
        }

        /// <summary>Sets the attribute to the value (no value for null) with the representations given, through attribute modify access when the object has it, else through the typed setters; factory and dictionary are not needed for that.</summary>
        public static void SetAttribute(IDataObjectWriteAccess dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue value, IDataObjectFactory factory, IDataDictionary dictionary)
        {
            IDataObjectAttributeModify modify = dataObject as IDataObjectAttributeModify;
            if (modify != null)
            {
                if (value == null) modify.SetAttributeNoValue(tag, dorlelioRepresentation, dicomRepresentation);
                else modify.SetAttributeValue(tag, dorlelioRepresentation, dicomRepresentation, value);
                return;
            }
            if (value is IDataObject) { dataObject.SetDataObject(tag, dorlelioRepresentation, dicomRepresentation, new[] { (IDataObject)value }); return; }
            if (value is IDataObjectArray) { SetIDataObjectArray(dataObject, tag, (IDataObjectArray)value); return; }
            throw new Zentevik.EvvaVex.Public.Exceptions.FailException("Cannot set attribute 0x" + tag.ToString("X8") + ": the object has no attribute modify access");
        }

        /// <summary>As the seven-argument SetAttribute, the DICOM representation left to the object.</summary>
        public static void SetAttribute(IDataObjectWriteAccess dataObject, uint tag, int dorlelioRepresentation, IDataAttributeValue value, IDataObjectFactory factory)
        {
            SetAttribute(dataObject, tag, dorlelioRepresentation, -1, value, factory, null);
        }

        /// <summary>Copies the attribute (when source has it) to destination with the representations given (-1 keeps the source's).</summary>
        public static void CopyAttribute(IDataObjectReadAccess source, uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObjectWriteAccess destination, IDataObjectAttributeModify modify)
        {
            if (source == null || !source.HasAttribute(tag)) return;
            int d = dorlelioRepresentation < 0 ? source.GetDORLELIORepresentation(tag) : dorlelioRepresentation;
            int v = dicomRepresentation < 0 ? source.GetDICOMRepresentation(tag) : dicomRepresentation;
            if (modify != null)
                modify.SetAttributeValue(tag, d, v, new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.ArrayAttributeValue(DataObjectUtil.GetValues(source, tag)));
            else
                DataObjectUtil.SetValues(destination, tag, d, v, DataObjectUtil.GetValues(source, tag));
        }

        /// <summary>Copies the attribute of the tag, when the source holds it, into the target with its representations.</summary>
        public static void CopyAttribute(IDataObjectReadAccess source, IDataObjectWriteAccess target, uint tag)
        {
            if (source == null || !source.HasAttribute(tag)) return;
            DataObjectUtil.CopyAttribute((IDataObject)source, (IDataObject)target, tag);
        }
    
        /// <summary>A new, empty ROID array of the broker's "IDataROIDArray" registration (the plain array without broker or registration).</summary>
        public static IDataROIDArray CreateIDataROIDArray(IBroker broker)
        {
            if (broker is Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker && ((Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker)broker).IsRegistered("IDataROIDArray"))
                return (IDataROIDArray)broker.CreateInstance("IDataROIDArray");
            return new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataROIDArray();
        }

        /// <summary>The broker context of the DICOM media data model ("DICOM_MEDIA").</summary>
        public static IBroker DicomMediaContext
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DICOM_MEDIA"); }
        }

        public static void SetIStringArray(IDataObjectWriteAccess dataObject, uint tag, string[] values)
        {
            dataObject.SetString(tag, 16, -1, values);
        }

        /// <summary>The type of a data object read before its type is known ("FOREIGN", as DICOM data objects name it).</summary>
        public const string TYPE_FOREIGN = "FOREIGN";

        /// <summary>The DICOM representation code of UI (DICOMVR.UI).</summary>
        public const int VR_UI = 21;

        /// <summary>A new, empty value of the platform representation, made by the broker's registration for it; without a
        /// broker the platform's generic value (an array value that takes the values it is initialised from).</summary>
        public static IDataAttributeValue CreateIDataAttributeValue(int dorlelioRepresentation, IBroker broker)
        {
            if (dorlelioRepresentation <= 0 || dorlelioRepresentation >= valueAliases.Length)
                throw new Zentevik.EvvaVex.Public.Exceptions.FailException("No value class for representation " + dorlelioRepresentation);
            if (broker == null) return new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.ArrayAttributeValue();
            return (IDataAttributeValue)broker.CreateInstance(valueAliases[dorlelioRepresentation]);
        }

        /// <summary>As the overload with a broker context name, the broker given itself.</summary>
        public static IDataAttribute CreateDataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, string objectType, IDataDictionary dictionary, Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker broker)
        {
            return CreateDataAttribute(tag, dorlelioRepresentation, dicomRepresentation, objectType, dictionary, broker.ContextName);
        }

        /// <summary>As the overload with a broker context name, the broker given itself.</summary>
        public static IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation, uint tag, string objectType, IDataDictionary dictionary, Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker broker)
        {
            return CreateDataAttributeValue(dorlelioRepresentation, tag, objectType, dictionary, broker.ContextName);
        }

        /// <summary>Sets the attribute to the one value given as text, converted to the platform representation (numbers read with the invariant culture, 0 when the text is no number).</summary>
        public static void SetAttribute(IDataObjectWriteAccess dataObject, uint tag, int dorlelioRepresentation, string value)
        {
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
            double number;
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, c, out number)) number = 0;
            switch (dorlelioRepresentation)
            {
                case 1: case 2: dataObject.SetInt16(tag, dorlelioRepresentation, -1, new[] { (short)number }); break;
                case 3: case 4: dataObject.SetUInt16(tag, dorlelioRepresentation, -1, new[] { (ushort)number }); break;
                case 5: case 6: dataObject.SetInt32(tag, dorlelioRepresentation, -1, new[] { (int)number }); break;
                case 7: case 8: dataObject.SetUInt32(tag, dorlelioRepresentation, -1, new[] { (uint)number }); break;
                case 9: case 10: dataObject.SetInt64(tag, dorlelioRepresentation, -1, new[] { (long)number }); break;
                case 11: case 12: dataObject.SetSingle(tag, dorlelioRepresentation, -1, new[] { (float)number }); break;
                case 13: case 14: dataObject.SetDouble(tag, dorlelioRepresentation, -1, new[] { number }); break;
                default: dataObject.SetString(tag, dorlelioRepresentation == 16 ? 16 : 15, -1, new[] { value }); break;
            }
        }
    }
}
