// Stand-in for the platform's data-object verifier: checks each attribute's number of values against the multiplicity its dictionary allows, and filters out attributes its dictionary does not know.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataObjectVerifier : IDataObjectVerifier
    {
        /// <summary>Whether the object's type definition, rather than the whole dictionary, decides which attributes are checked.</summary>
        public bool UseObjectType { get; set; }

        /// <summary>The dictionary the attributes are checked against; the standard DICOM dictionary when not set.</summary>
        public IDataDictionary Dictionary { get; set; }

        /// <summary>Whether an object that fails verification is kept (and its faults only logged) rather than rejected.</summary>
        public bool RepairInvalidDataObjects { get; set; }

        /// <summary>Whether an object that fails verification is rejected even when RepairInvalidDataObjects is set.</summary>
        public bool RejectInvalidDataObjects { get; set; }

        public IDataDictionary DataDictionary { get { return Dictionary; } set { Dictionary = value; } }
        public int LogLevel { get; set; }
        public bool RemoveNonDecodeableDataAttributes { get; set; }
        public int InformationModelVerifyMode { get; set; }
        public int DataObjectCheckLevel { get; set; }
        public IInt32Array MustKeepAttributesForConverter { get; set; }

        /// <summary>Tolerances of the platform's verifier; this stand-in checks multiplicities only, so they change nothing.</summary>
        public void SetAcceptanceTolerance(bool a, bool b, bool c, bool d, bool e, bool f, bool g) { }

        /// <summary>True when the object passes verification, or when invalid objects are to be kept and not rejected.</summary>
        public bool VerifyDataObject(IDataObject dataObject)
        {
            return Verify(dataObject) || (RepairInvalidDataObjects && !RejectInvalidDataObjects);
        }

        /// <summary>Removes, at every level, the attributes the dictionary does not define (private creator groups and the keep-list stay).</summary>
        public void FilterDataObject(IDataObject dataObject)
        {
            IDataDictionary dictionary = Dictionary ?? DAIDictionaryUtil.DICOMDictionary;
            System.Collections.Generic.List<uint> keep = new System.Collections.Generic.List<uint>();
            if (MustKeepAttributesForConverter != null)
                keep.AddRange(System.Array.ConvertAll(MustKeepAttributesForConverter.GetElementsRange(0, MustKeepAttributesForConverter.NrOfElements - 1), v => unchecked((uint)v)));
            Filter(dataObject, dictionary, keep);
        }

        private void Filter(IDataObject dataObject, IDataDictionary dictionary, System.Collections.Generic.List<uint> keep)
        {
            foreach (uint tag in dataObject.AttributeTags)
            {
                if (keep.Contains(tag) || (tag & 0xFFFFu) == 0) continue;
                if (!dictionary.HasAttributeDefinition(tag))
                {
                    if (LogLevel >= 2) Log.LogInfoAlways(null, VerifierSettings() + "Removing attribute 0x" + tag.ToString("X8"));
                    dataObject.RemoveTag(tag);
                    continue;
                }
                int r = dataObject.GetDORLELIORepresentation(tag);
                if (r != 19 && r != 20) continue;
                IDataObject[] items = dataObject.GetDataObject(tag);
                if (items != null)
                    foreach (IDataObject item in items)
                        if (item != null) Filter(item, dictionary, keep);
            }
        }

        public virtual bool Verify(IDataObject verifyObject)
        {
            return VerifyDataAttributesIntegrity(verifyObject);
        }

        protected virtual bool VerifyDataAttributesIntegrity(IDataObject verifyObject)
        {
            IDataDictionary dictionary = Dictionary ?? DAIDictionaryUtil.DICOMDictionary;
            bool ok = true;
            foreach (IDataAttribute attribute in verifyObject.Attributes)
            {
                IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(attribute.Tag, dictionary);
                if (definition == null || attribute.Value == null || attribute.DORLELIORepresentation == 19 || attribute.DORLELIORepresentation == 20) continue;
                int n = attribute.NrOfElements;
                if (n > definition.MaxMultiplicity)
                {
                    Log.LogUserRecoverableError(null, VerifierSettings() + "Attribute " + DAIDictionaryUtil.GetTagName(attribute.Tag, dictionary) + " has " + n + " values, at most " + definition.MaxMultiplicity + " allowed");
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>A prefix for messages that names the verifier's settings.</summary>
        protected virtual string VerifierSettings()
        {
            return "[" + GetType().Name + " UseObjectType=" + UseObjectType + "] ";
        }

        /// <summary>As FilterDataObject, with the log level given for this call (2 and up log each removed attribute).</summary>
        public void FilterDataObject(IDataObject dataObject, int logLevel)
        {
            int saved = LogLevel;
            LogLevel = logLevel;
            try
            {
                FilterDataObject(dataObject);
            }
            finally
            {
                LogLevel = saved;
            }
        }
    }
}
