// Stand-in for the platform's multi dictionary: a primary dictionary with secondary ones consulted after it.
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class MultiDataDictionary : IDataDictionary, IMultiDataDictionary, IDICOMDataDictionary, Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping, Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IObjectMapping
    {
        private IDataDictionary primary;
        private readonly List<IDataDictionary> secondaries = new List<IDataDictionary>();
        private readonly DataAttributeDefinitionIndex index;

        public MultiDataDictionary()
        {
            index = new DataAttributeDefinitionIndex(this);
            UsePrimary = true;
            UseSecondary = true;
        }

        public void Init(IDataDictionary primaryDictionary)
        {
            primary = primaryDictionary;
        }

        public IDataDictionary[] SecondaryDataDictionaries { get { return secondaries.ToArray(); } }
        public bool UsePrimary { get; set; }
        public bool UseSecondary { get; set; }
        public IDataObject PrimaryConfigurationData { get; set; }
        public IDataObject SecondaryConfigurationData { get; set; }

        public void AddSecondaryDataDictionary(IDataDictionary dictionary)
        {
            if (dictionary != null && dictionary != this && !secondaries.Contains(dictionary))
                secondaries.Add(dictionary);
        }

        /// <summary>The dictionaries in use, primary first.</summary>
        private IEnumerable<IDataDictionary> InUse()
        {
            if (UsePrimary && primary != null) yield return primary;
            if (UseSecondary) foreach (IDataDictionary d in secondaries) yield return d;
        }

        public string DataDictionaryIdVersion { get { return primary == null ? null : primary.DataDictionaryIdVersion; } }
        public string DataDictionaryIdIssuer { get { return primary == null ? null : primary.DataDictionaryIdIssuer; } }
        public string DataDictionaryIdModality { get { return primary == null ? null : primary.DataDictionaryIdModality; } }

        public bool HasAttributeDefinition(uint tag)
        {
            return get_AttributeDefinition(tag) != null;
        }

        public IDataAttributeDefinition get_AttributeDefinition(uint tag)
        {
            foreach (IDataDictionary d in InUse())
            {
                IDataAttributeDefinition definition = d.get_AttributeDefinition(tag);
                if (definition != null) return definition;
            }
            return null;
        }

        public dynamic AttributeDefinition { get { return index; } }

        public bool HasObjectTypeDefinition(string dataObjectType)
        {
            return GetObjectTypeDefinition(dataObjectType) != null;
        }

        public IDataObjectTypeDefinition GetObjectTypeDefinition(string dataObjectType)
        {
            foreach (IDataDictionary d in InUse())
            {
                IDataObjectTypeDefinition definition = d.GetObjectTypeDefinition(dataObjectType);
                if (definition != null) return definition;
            }
            return null;
        }

        public IList AllObjectTypeDefinitions
        {
            get
            {
                ArrayList all = new ArrayList();
                foreach (IDataDictionary d in InUse())
                    if (d.AllObjectTypeDefinitions != null) all.AddRange(d.AllObjectTypeDefinitions);
                return all;
            }
        }

        public IList GetObjectTypesForSOP(string sopClassUID)
        {
            foreach (IDataDictionary d in InUse())
            {
                IList types = d.GetObjectTypesForSOP(sopClassUID);
                if (types != null) return types;
            }
            return null;
        }

        /// <summary>The level types of the query/retrieve model in the first dictionary in use that maps it (IObjectMapping, as the SCU reads them).</summary>
        IList Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IObjectMapping.GetObjectTypesForSOP(string sopClassUID)
        {
            foreach (IDataDictionary d in InUse())
            {
                Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IObjectMapping mapping = d as Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IObjectMapping;
                IList types = mapping == null ? null : mapping.GetObjectTypesForSOP(sopClassUID);
                if (types != null) return types;
            }
            return null;
        }

        /// <summary>The object type of the SOP class in the first dictionary in use that maps it.</summary>
        public string SopClassUIDToDataObjectType(string sopClassUID)
        {
            foreach (IDataDictionary d in InUse())
            {
                Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping mapping = d as Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping;
                string type = mapping == null ? null : mapping.SopClassUIDToDataObjectType(sopClassUID);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>The SOP classes of the object type in the first dictionary in use that maps it.</summary>
        public string[] DataObjectTypeToSopClassUID(string dataObjectType)
        {
            foreach (IDataDictionary d in InUse())
            {
                Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping mapping = d as Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping;
                string[] uids = mapping == null ? null : mapping.DataObjectTypeToSopClassUID(dataObjectType);
                if (uids != null) return uids;
            }
            return null;
        }

        public int GetReallocationElement(int group, int element, string recognitionCodeName)
        {
            foreach (IDataDictionary d in InUse())
            {
                IDICOMDataDictionary dicom = d as IDICOMDataDictionary;
                int result = dicom == null ? -1 : dicom.GetReallocationElement(group, element, recognitionCodeName);
                if (result != -1) return result;
            }
            return -1;
        }

        public string GetRecognitionCodeString(uint groupSlot)
        {
            foreach (IDataDictionary d in InUse())
            {
                IDICOMDataDictionary dicom = d as IDICOMDataDictionary;
                string result = dicom == null ? null : dicom.GetRecognitionCodeString(groupSlot);
                if (result != null) return result;
            }
            return null;
        }
    }
}
