// Stand-in for the platform's file data repository: a data object held in the repository's cache, with its ROID, parent and children.
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.FileRepository
{
    public class FileRepositoryDataObject : Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject, IPersistentDataObject, IPkgDataObject, IPersistentDataObjectInit, IGetDataDictionary
    {
        private readonly ArrayList children = new ArrayList();
        private IHierarchicalDataObject parent;
        private IDataDictionary dictionary;

        /// <summary>The connection whose cache holds the object; Save writes that cache.</summary>
        public FileDataRepositoryConnection Connection { get; set; }

        public virtual string ROID { get; set; }
        public virtual string ParentROID { get { IPersistentDataObject p = parent as IPersistentDataObject; return p == null ? null : p.ROID; } }
        public virtual IHierarchicalDataObject Parent { get { return parent; } set { parent = value; } }
        public virtual int NumberOfChildren { get { return children.Count; } }
        public virtual IList Children { get { return ArrayList.ReadOnly(children); } }
        internal ArrayList ChildList { get { return children; } }

        public virtual IList GetChildrenOfType(string dataObjectType)
        {
            ArrayList list = new ArrayList();
            foreach (IDataObject child in children) if (child.IsKindOfType(dataObjectType)) list.Add(child);
            return list;
        }

        public virtual int GetNumberOfChildrenOfType(string dataObjectType) { return GetChildrenOfType(dataObjectType).Count; }

        /// <summary>The cache is in memory: nothing to load.</summary>
        public virtual void Load() { }
        public virtual void ForceLoad() { }

        public virtual void Save()
        {
            if (Connection != null) Connection.SaveCache();
        }

        string IPkgDataObject.Type { get { return Type; } set { Init(value); } }

        public virtual void Init(string newDataObjectType, IDataDictionary newDataDictionary)
        {
            Init(newDataObjectType);
            dictionary = newDataDictionary;
        }

        public virtual IDataDictionary Dictionary { get { return dictionary; } }
        public virtual string DataDictionaryIdIssuer { get { return dictionary == null ? null : dictionary.DataDictionaryIdIssuer; } }
        public virtual string DataDictionaryIdModality { get { return dictionary == null ? null : dictionary.DataDictionaryIdModality; } }
        public virtual string DataDictionaryIdVersion { get { return dictionary == null ? null : dictionary.DataDictionaryIdVersion; } }

        public virtual void Init(string dataObjectType, string roid) { Init(dataObjectType); ROID = roid; }
        public virtual void Init(string dataObjectType, IDataDictionary dataDictionary, string roid) { Init(dataObjectType, dataDictionary); ROID = roid; }

        public virtual void InitFrom(IDataObject dataObject)
        {
            foreach (uint tag in AttributeTags) RemoveTag(tag);
            Init(dataObject.Type);
            CopyFrom(dataObject);
        }

        public virtual void CopyFrom(IDataObject dataObject)
        {
            foreach (uint tag in dataObject.AttributeTags)
                Put(tag, dataObject.GetDORLELIORepresentation(tag), dataObject.GetDICOMRepresentation(tag), DataObjectUtil.GetValues(dataObject, tag));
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
            Put(attribute.Tag, attribute.DORLELIORepresentation, attribute.DICOMRepresentation, ValuesOf(attribute.Value));
        }

        public virtual void RemoveAttribute(IDataAttribute attribute) { RemoveTag(attribute.Tag); }

        public virtual void SetAttributeValue(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue newAttributeValue)
        {
            Put(tag, dorlelioRepresentation, dicomRepresentation, ValuesOf(newAttributeValue));
        }

        public virtual void SetAttributeNoValue(uint tag, int dorlelioRepresentation, int dicomRepresentation)
        {
            Put(tag, dorlelioRepresentation, dicomRepresentation, new string[0]);
        }

        /// <summary>The values of an attribute value as a plain array, or null when they cannot be had.</summary>
        public static Array ValuesOf(IDataAttributeValue value)
        {
            ArrayAttributeValue array = value as ArrayAttributeValue;
            return array == null ? null : array.Values;
        }

        public void Put(uint tag, int d, int v, Array values) { DataObjectUtil.SetValues(this, tag, d, v, values); }
    }
}
