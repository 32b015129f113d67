// Stand-in for the platform's multi dictionary: a dictionary read from an index file (the primary) that also consults secondary dictionaries (an import target's or export source's) for object types, and keeps the configuration each serves.
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class MultiDataDictionary : DataDictionary, IMultiDataDictionary
    {
        private readonly List<IDataDictionary> secondaries = new List<IDataDictionary>();

        public MultiDataDictionary()
        {
            UsePrimary = true;
            UseSecondary = true;
        }

        public IDataDictionary[] SecondaryDataDictionaries { get { return secondaries.Count == 0 ? null : secondaries.ToArray(); } }
        public bool UsePrimary { get; set; }
        public bool UseSecondary { get; set; }
        public IDataObject PrimaryConfigurationData { get; set; }
        public IDataObject SecondaryConfigurationData { get; set; }

        public void AddSecondaryDataDictionary(IDataDictionary dictionary)
        {
            if (dictionary != null && dictionary != this && !secondaries.Contains(dictionary)) secondaries.Add(dictionary);
        }

        /// <summary>The primary's definition (when used), else the first secondary's that has the type (when used).</summary>
        public override IDataObjectTypeDefinition GetObjectTypeDefinition(string dataObjectType)
        {
            IDataObjectTypeDefinition definition = UsePrimary ? base.GetObjectTypeDefinition(dataObjectType) : null;
            if (definition == null && UseSecondary)
                foreach (IDataDictionary secondary in secondaries)
                    if ((definition = secondary.GetObjectTypeDefinition(dataObjectType)) != null) break;
            return definition;
        }
    }
}
