// Stand-in for the platform's dictionary helpers: the shared dictionaries and look-ups of attribute definitions and names.
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIDictionaryUtil
    {
        /// <summary>The DICOM dictionary (the standard dictionary from Data/dicom.dic).</summary>
        public static IDataDictionary DICOMDictionary { get { return StandardDataDictionary.Instance; } }

        /// <summary>The dictionary of configuration data objects (its tags are read by their stored values).</summary>
        public static IDataDictionary ConfigDictionary { get { return StandardDataDictionary.Instance; } }

        /// <summary>Network node configuration: AE title, port, host name, IP address.</summary>
        public const uint AET_TAG = 0x30011028u, PORT_NUMBER_TAG = 0x30011029u, HOST_NAME_TAG = 0x30011030u, HOST_IP_ADDRESS_TAG = 0x30011031u;
        /// <summary>Network node configuration: the repository that receives the objects of a C-MOVE, and the one tried when it is not set.</summary>
        public const uint CALLBACK_REPOSITORY_ID_TAG = 0x3001105Au, ALTERNATE_CALLBACK_REPOSITORY_ID_TAG = 0x3001105Bu;

        /// <summary>The platform's own (PIIM) information-model dictionary: the standard attributes with the PIIM object types and SOP class mapping of Data/InformationModels/Piim/PIIMDataDictionaryIndex.apf.</summary>
        public static IDataDictionary PIIMDictionary
        {
            get
            {
                lock (piimSync)
                {
                    if (piimDictionary == null)
                        piimDictionary = DataDictionaryFactory.CreateDataDictionary(null, "InformationModels/Piim/PIIMDataDictionaryIndex.apf", typeof(StandardDataDictionary).Assembly);
                    return piimDictionary;
                }
            }
        }

        private static IDataDictionary piimDictionary;
        private static readonly object piimSync = new object();

        /// <summary>The platform model's DICOM dictionary; here the same standard dictionary.</summary>
        public static IDataDictionary PIIMDICOMDictionary { get { return StandardDataDictionary.Instance; } }

        /// <summary>The definition of the tag in the dictionary, or null (also for a null dictionary).</summary>
        public static IDataAttributeDefinition GetAttributeDefinition(uint tag, IDataDictionary dataDictionary)
        {
            return dataDictionary == null ? null : dataDictionary.get_AttributeDefinition(tag);
        }

        /// <summary>The definition of the tag in the dictionary, else in the standard DICOM dictionary, or null.</summary>
        public static IDataAttributeDefinition SearchAttributeDefinition(uint tag, IDataDictionary dataDictionary)
        {
            return GetAttributeDefinition(tag, dataDictionary) ?? StandardDataDictionary.Instance.get_AttributeDefinition(tag);
        }

        /// <summary>"(gggg,eeee) Name", the name coming from the dictionary when it knows the tag.</summary>
        public static string GetTagName(uint tag, IDataDictionary dataDictionary)
        {
            IDataAttributeDefinition definition = SearchAttributeDefinition(tag, dataDictionary);
            return definition == null ? Tag.ToString(tag) : Tag.ToString(tag) + " " + definition.Name;
        }

        /// <summary>Another name of the platform's own information-model dictionary.</summary>
        public static IDataDictionary PIMDictionary { get { return PIIMDictionary; } }

        /// <summary>The key (identifying) tags of an object type: the unique keys of the matching DICOM level (a frame: its frame number), none for other types.</summary>
        public static uint[] GetKeyTags(IDataDictionary dataDictionary, string objectType)
        {
            switch (objectType)
            {
                case "Patient": return new uint[] { 0x00100020 };
                case "Study": return new uint[] { 0x0020000D };
                case "Series": return new uint[] { 0x0020000E };
                case "Image": case "MFImage": case "EncapsulatedPDF": case "EmbeddedDocument": return new uint[] { 0x00080018 };
                case "Frame": return new uint[] { 0x2001107C };
                default: return new uint[0];
            }
        }
    
        /// <summary>The topmost super type of the object type (the type itself when it has none).</summary>
        public static string GetTopSuperObjectType(string objectType, IDataDictionary dataDictionary)
        {
            IDataObjectTypeDefinition definition = dataDictionary.GetObjectTypeDefinition(objectType);
            while (definition.Super != null) definition = definition.Super;
            return definition.Name;
        }

        /// <summary>The key tags of the object's own type.</summary>
        public static uint[] GetKeyTags(Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject dataObject)
        {
            return GetKeyTags(null, dataObject.Type);
        }

        /// <summary>The platform representation the dictionary gives the tag, or -1 when it does not know it.</summary>
        public static int GetDORLELIOValueRepresentation(uint tag, IDataDictionary dataDictionary)
        {
            IDataAttributeDefinition definition = GetAttributeDefinition(tag, dataDictionary);
            return definition == null ? -1 : definition.Representation;
        }

        /// <summary>The DICOM representation the dictionary gives the tag, or -1 when it does not know it.</summary>
        public static int GetDICOMValueRepresentation(uint tag, IDataDictionary dataDictionary)
        {
            IDataAttributeDefinition definition = GetAttributeDefinition(tag, dataDictionary);
            return definition == null ? -1 : definition.DICOMRepresentation;
        }

        /// <summary>The first type that defines the attribute: the object type, its super types, then the levels above it (with their super types); null when none does.</summary>
        public static IDataObjectTypeDefinition SearchAttributeInHierarchy(uint tag, IDataDictionary dataDictionary, string objectType)
        {
            for (IDataObjectTypeDefinition level = dataDictionary.GetObjectTypeDefinition(objectType); level != null; level = level.Parent)
                for (IDataObjectTypeDefinition type = level; type != null; type = type.Super)
                    if (type.HasAttributeDefinition(tag)) return type;
            return null;
        }

        /// <summary>DIMSE command element tags (PS3.7 annex E) and command values the N-ACTION SCP names.</summary>
        public const uint DICOM_COMMANDGROUP_AFFECTED_SOP_CLASS_UID = 0x00000002;
        public const uint DICOM_COMMAND_FIELD = 0x00000100;
        public const uint DICOM_COMMAND_MESSAGE_ID = 0x00000110;
        public const uint DICOM_COMMANDGROUP_MESSAGE_ID_BEING_RESPND_TO = 0x00000120;
        public const uint DICOM_COMMANDGROUP_DATA_SET_TYPE = 0x00000800;
        public const uint DICOM_COMMAND_STATUS = 0x00000900;
        public const uint DICOM_AI_ACTION_TYPE_ID = 0x00001008;
        public const ushort DICOM_Ai_ACTION_RQ = 0x0130;
        /// <summary>The bit that makes a command field a response.</summary>
        public const ushort DICOM_COMMAND_TYPE_RESPONSE = 0x8000;
        /// <summary>Command Data Set Type (0000,0800) value when no data set follows.</summary>
        public const ushort DICOM_COMMAND_NOT_PRESENT = 0x0101;

        /// <summary>The dictionary holding all object types and attributes of all models; here the standard dictionary with its object types.</summary>
        public static IDataDictionary CompleteMultiDictionaryFromCache { get { return StandardDataDictionary.Instance; } }

        /// <summary>The PIIM multi dictionary (all models); here the same complete dictionary.</summary>
        public static IDataDictionary PIMMultiDictionary { get { return CompleteMultiDictionaryFromCache; } }
    }
}
