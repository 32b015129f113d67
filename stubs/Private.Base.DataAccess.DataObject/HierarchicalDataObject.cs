// Stand-in for the platform's hierarchical data object: the in-memory data object with a type, a data dictionary,
// a parent and an ordered list of children, made ready for use by Init.
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class HierarchicalDataObject : DataObject, IPkgDataObject, IHierarchicalDataObjectModify, IGetDataDictionary, ISetDictionary
    {
        /// <summary>True once Init has given the object its type.</summary>
        protected bool initialized;
        /// <summary>The parent, or null for a top object.</summary>
        protected IHierarchicalDataObject parent;
        /// <summary>The children, in order.</summary>
        protected IList children = new OrderedCollection();
        private IDataDictionary dictionary;

        public override void Init(string dataObjectType)
        {
            base.Init(dataObjectType);
            initialized = true;
        }

        public virtual void Init(string newDataObjectType, IDataDictionary newDataDictionary)
        {
            dictionary = newDataDictionary;
            Init(newDataObjectType);
        }

        /// <summary>Calls the package Init of the data object given.</summary>
        protected void Init(IPkgDataObject dataObject, string dataObjectType, IDataDictionary dataDictionary)
        {
            dataObject.Init(dataObjectType, dataDictionary);
        }

        string IPkgDataObject.Type { get { return Type; } set { base.Init(value); } }

        public virtual IDataDictionary Dictionary
        {
            get { return dictionary; }
            set { dictionary = value; }
        }

        public virtual string DataDictionaryIdVersion { get { return dictionary == null ? null : dictionary.DataDictionaryIdVersion; } }
        public virtual string DataDictionaryIdIssuer { get { return dictionary == null ? null : dictionary.DataDictionaryIdIssuer; } }
        public virtual string DataDictionaryIdModality { get { return dictionary == null ? null : dictionary.DataDictionaryIdModality; } }

        public virtual IHierarchicalDataObject Parent
        {
            get
            {
                if (!initialized) throw new FailException("Object is not yet initialized");
                return parent;
            }
            set
            {
                if (!initialized) throw new FailException("Object is not yet initialized");
                parent = value;
            }
        }

        public virtual IList Children
        {
            get
            {
                if (!initialized) throw new FailException("Object is not yet initialized");
                return children;
            }
        }

        public virtual int NumberOfChildren
        {
            get { IList list = Children; return list == null ? 0 : list.Count; }
        }

        public virtual IList GetChildrenOfType(string dataObjectType)
        {
            IList list = new OrderedCollection();
            IList all = Children;
            if (all != null)
                foreach (IDataObject child in all) if (child.IsKindOfType(dataObjectType)) list.Add(child);
            return list;
        }

        public virtual int GetNumberOfChildrenOfType(string dataObjectType) { return GetChildrenOfType(dataObjectType).Count; }

        public virtual void AddChild(IDataObject child) { Children.Add(child); }
        public virtual void RemoveChild(IDataObject child) { Children.Remove(child); }

        public virtual void AddChildren(IList newChildren)
        {
            foreach (IDataObject child in newChildren) AddChild(child);
        }

        public virtual void InitFrom(IDataObject dataObject)
        {
            foreach (uint tag in AttributeTags) RemoveTag(tag);
            Init(dataObject.Type);
            CopyFrom(dataObject);
        }

        public virtual void CopyFrom(IDataObject dataObject)
        {
            foreach (uint tag in dataObject.AttributeTags)
                DataObjectUtil.SetValues(this, tag, dataObject.GetDORLELIORepresentation(tag), dataObject.GetDICOMRepresentation(tag), DataObjectUtil.GetValues(dataObject, tag));
        }

        /// <summary>Attributes are held in a sorted map: there is no capacity to reserve.</summary>
        public virtual void EnsureCapacity(int minNumberOfAttributes) { }

        public virtual void DeduceType(string fallbackType)
        {
            string type = null;
            string[] sopClass = HasAttribute(0x00080016u) ? GetString(0x00080016u) : null;
            ISopTypeMapping mapping = dictionary as ISopTypeMapping;
            if (mapping != null && sopClass != null && sopClass.Length > 0) type = mapping.SopClassUIDToDataObjectType(sopClass[0]);
            Init(string.IsNullOrEmpty(type) ? fallbackType : type);
        }

        public virtual void DeduceTypeFromTag(uint tag, string fallbackType) { Init(fallbackType); }

        public virtual void AddAttribute(IDataAttribute attribute)
        {
            DataObjectUtil.SetValues(this, attribute.Tag, attribute.DORLELIORepresentation, attribute.DICOMRepresentation, ValuesOf(attribute.Value));
        }

        public virtual void RemoveAttribute(IDataAttribute attribute) { RemoveTag(attribute.Tag); }

        public virtual void SetAttributeValue(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue newAttributeValue)
        {
            DataObjectUtil.SetValues(this, tag, dorlelioRepresentation, dicomRepresentation, ValuesOf(newAttributeValue));
        }

        public virtual void SetAttributeNoValue(uint tag, int dorlelioRepresentation, int dicomRepresentation)
        {
            DataObjectUtil.SetValues(this, tag, dorlelioRepresentation, dicomRepresentation, new string[0]);
        }

        /// <summary>The values of an attribute value: a plain array, or the elements of a typed value (as a DICOM data object's values are).</summary>
        private static System.Array ValuesOf(IDataAttributeValue value)
        {
            ArrayAttributeValue array = value as ArrayAttributeValue;
            if (array != null) return array.Values;
            if (value is IDataObjectArray) return Range(value, ((IDataObjectArray)value).GetElementsRange);
            if (value is IDataObject) return new[] { (IDataObject)value };
            if (value is Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData) return new[] { (Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData)value };
            if (value is IStringArray) return Range(value, ((IStringArray)value).GetElementsRange);
            if (value is IString) return new[] { ((IString)value).Value };
            if (value is IUInt16Array) return Range(value, ((IUInt16Array)value).GetElementsRange);
            if (value is IUInt16) return new[] { ((IUInt16)value).Value };
            if (value is IInt16Array) return Range(value, ((IInt16Array)value).GetElementsRange);
            if (value is IInt16) return new[] { ((IInt16)value).Value };
            if (value is IUInt32Array) return Range(value, ((IUInt32Array)value).GetElementsRange);
            if (value is IUInt32) return new[] { ((IUInt32)value).Value };
            if (value is IInt32Array) return Range(value, ((IInt32Array)value).GetElementsRange);
            if (value is IInt32) return new[] { ((IInt32)value).Value };
            if (value is IInt64Array) return Range(value, ((IInt64Array)value).GetElementsRange);
            if (value is IDoubleArray) return Range(value, ((IDoubleArray)value).GetElementsRange);
            if (value is IDouble) return new[] { ((IDouble)value).Value };
            if (value is ISingleArray) return Range(value, ((ISingleArray)value).GetElementsRange);
            if (value is IByteArray) return Range(value, ((IByteArray)value).GetElementsRange);
            return null;
        }

        private static T[] Range<T>(IDataAttributeValue value, System.Func<int, int, T[]> getElementsRange)
        {
            return value.NrOfElements > 0 ? getElementsRange(0, value.NrOfElements - 1) : new T[0];
        }
    }
}
