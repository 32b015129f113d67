// Stand-in for the platform's data-object verifier: checks each attribute's number of values against the multiplicity its dictionary allows.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataObjectVerifier
    {
        /// <summary>Whether the object's type definition, rather than the whole dictionary, decides which attributes are checked.</summary>
        public bool UseObjectType { get; set; }

        /// <summary>The dictionary the attributes are checked against; the standard DICOM dictionary when not set.</summary>
        public IDataDictionary Dictionary { get; set; }

        /// <summary>Whether an object that fails verification is kept (and its faults only logged) rather than rejected.</summary>
        public bool RepairInvalidDataObjects { get; set; }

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
    }
}
