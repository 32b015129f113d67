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
        /// <summary>A new data attribute of the family the broker context registers under "IDataAttribute".</summary>
        public static IDataAttribute CreateIDataAttribute(IBroker broker)
        {
            return (IDataAttribute)broker.CreateInstance("IDataAttribute");
        }

        /// <summary>The broker context of the DICOM data model ("DICOM").</summary>
        public static IBroker DicomContext
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DICOM"); }
        }

        /// <summary>A new, uninitialised data object of the family the broker context registers under "IDataObject".</summary>
        public static IDataObject CreateIDataObject(IBroker broker)
        {
            return (IDataObject)broker.CreateInstance("IDataObject");
        }

        /// <summary>A copy of the data object made through its read access: a new object of the broker context, on the dictionary when one is given, initialised from it; null for null.</summary>
        public static IDataObject CopyDataObjectViaReadAccess(IDataObject source, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, string brokerContext)
        {
            if (source == null) return null;
            IDataObject copy = CreateDataObject(source.Type, dictionary, brokerContext);
            copy.InitFrom(source);
            return copy;
        }

        /// <summary>A new data object of the type, made by the broker context's "IDataObject" registration, on the dictionary when one is given.</summary>
        public static IDataObject CreateDataObject(string dataObjectType, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, string brokerContext)
        {
            IDataObject dataObject = (IDataObject)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(brokerContext).CreateInstance("IDataObject");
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

        public static void SetIString(IDataObjectWriteAccess dataObject, uint tag, string value)
        {
            dataObject.SetString(tag, 15, -1, new[] { value });
        }

        public static void SetIDoubleArray(IDataObjectWriteAccess dataObject, uint tag, double[] values)
        {
            dataObject.SetDouble(tag, 14, -1, values);
        }

        public static void SetIDataObject(IDataObjectWriteAccess dataObject, uint tag, IDataObject value)
        {
            dataObject.SetDataObject(tag, 20, -1, new[] { value });
        }


        /// <summary>A new hierarchical data object of the family the broker context registers under "IHierarchicalDataObject".</summary>
        public static IHierarchicalDataObject CreateIHierarchicalDataObject(IBroker broker)
        {
            return (IHierarchicalDataObject)broker.CreateInstance("IHierarchicalDataObject");
        }


        /// <summary>A new (in-memory) bulk data item of the kind the broker context registers under "IBulkData".</summary>
        public static IBulkData CreateIBulkData(IBroker broker)
        {
            return (IBulkData)broker.CreateInstance("IBulkData");
        }


        /// <summary>A new data object of the type, made by the broker as "IDataObject"; initialised with the dictionary where the object takes one.</summary>
        public static IDataObject CreateDataObject(string type, IDataDictionary dictionary, IBroker broker)
        {
            IDataObject dataObject = (IDataObject)broker.CreateInstance("IDataObject");
            IPkgDataObject pkg = dataObject as IPkgDataObject;
            if (pkg != null) pkg.Init(type, dictionary);
            else dataObject.Init(type);
            return dataObject;
        }
    }
}
