// Stand-in for the platform's configuration helpers: reads values of configuration data objects, failing on a missing mandatory value.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public static class ConfigUtil
    {
        /// <summary>Repository configuration: the broker context of its classes, e.g. "DORLELIO_DICOM" (0x30011004).</summary>
        public const uint BrokerContextTag = 805376004u;

        /// <summary>Image file format repository configuration: the broker context of its format, e.g. "MULTIFORMAT_PNG" (0x30071006).</summary>
        public const uint ImageFileFormatContextTag = 0x30071006u;

        /// <summary>The broker context of the repository's native (device-level) classes: its configured context (else an image file format repository's format context) without a leading "DORLELIO_"; null when none is configured.</summary>
        public static string DetermineNativeBrokerContext(IDataObject configuration)
        {
            string context = GetConfigStringValue(configuration, BrokerContextTag, false) ?? GetConfigStringValue(configuration, ImageFileFormatContextTag, false);
            if (context != null && context.StartsWith("DORLELIO_"))
                context = context.Substring("DORLELIO_".Length);
            return context;
        }

        /// <summary>The broker context of the repository's platform-level classes: its configured context, with a leading "DORLELIO_" added when missing; null when none is configured.</summary>
        public static string DetermineDORLELIOBrokerContext(IDataObject configuration)
        {
            string context = GetConfigStringValue(configuration, BrokerContextTag, false);
            if (context != null && !context.StartsWith("DORLELIO_"))
                context = "DORLELIO_" + context;
            return context;
        }

        /// <summary>The configured string, or null when it is absent and not mandatory.</summary>
        public static string GetConfigStringValue(IDataObject configuration, uint tag, bool mandatory)
        {
            string value = DAIUtil.GetStringValue(configuration, tag);
            if (value == null && mandatory)
                throw new FailException("Mandatory configuration attribute 0x" + tag.ToString("X8") + " is missing");
            return value;
        }

        /// <summary>The configured 32-bit integers, or null when they are absent and not mandatory.</summary>
        public static int[] GetConfigLongArrayValue(IDataObject configuration, uint tag, bool mandatory)
        {
            int[] values = configuration != null && configuration.HasAttribute(tag) ? configuration.GetInt32(tag) : null;
            if (values == null && mandatory)
                throw new FailException("Mandatory configuration attribute 0x" + tag.ToString("X8") + " is missing");
            return values;
        }

        /// <summary>The configured string, or null when it is absent.</summary>
        public static string GetConfigStringValue(IDataObject configuration, uint tag)
        {
            return GetConfigStringValue(configuration, tag, false);
        }

        /// <summary>The configured attribute's value, or null when it is absent.</summary>
        public static IDataAttributeValue GetConfigAttributeValue(IDataObject configuration, uint tag)
        {
            return GetConfigAttributeValue(configuration, tag, false);
        }

        /// <summary>The configured preferred character sets (Specific Character Set terms, first preferred), or null when none are configured.</summary>
        public static string[] GetCharacterSetPreferences(IDataObject configuration)
        {
            string[] values = DAIUtil.GetStringArrayValue(configuration, ConfigKeys.PreferredCharacterSets);
            return values == null || values.Length == 0 ? null : values;
        }

        /// <summary>The configured attribute's value (a sequence comes as an IDataObjectArray, a single item as the data object), or null when it is absent and not mandatory.</summary>
        public static IDataAttributeValue GetConfigAttributeValue(IDataObject configuration, uint tag, bool mandatory)
        {
            IDataAttributeValue value = null;
            if (configuration != null && configuration.HasAttribute(tag))
            {
                IDataObject[] items = configuration.GetDataObject(tag);
                if (items != null && items.Length == 1 && configuration.GetDORLELIORepresentation(tag) == 19)
                    return items[0];    // a single item (not a set) comes as the data object itself
                value = items != null ? new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObjectArray(items) : configuration.GetAttributeValue(tag);
            }
            if (value == null && mandatory)
                throw new FailException("Mandatory configuration attribute 0x" + tag.ToString("X8") + " is missing");
            return value;
        }

        /// <summary>"repository TYPE (context)" of a repository configuration for log lines.</summary>
        public static string RepositoryDescriptiveForLogging(IDataObject configuration, string brokerContext)
        {
            return "repository " + (configuration == null ? "" : configuration.Type + " ") + "(" + brokerContext + ")";
        }
    
        /// <summary>True for a configured "1", "true", "yes" or "on" (any case) or a non-zero number; false when absent and not mandatory.</summary>
        public static bool GetConfigBooleanValue(IDataObject configuration, uint tag, bool mandatory)
        {
            if (configuration == null || !configuration.HasAttribute(tag))
            {
                if (mandatory) throw new FailException("Mandatory configuration attribute 0x" + tag.ToString("X8") + " is missing");
                return false;
            }
            int r = configuration.GetDORLELIORepresentation(tag);
            if (r >= 1 && r <= 10)
            {
                System.Array values = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataObjectUtil.GetValues(configuration, tag);
                return values != null && values.Length > 0 && System.Convert.ToInt64(values.GetValue(0)) != 0;
            }
            string text = DAIUtil.GetStringValue(configuration, tag);
            text = text == null ? "" : text.Trim().ToLowerInvariant();
            return text == "1" || text == "true" || text == "yes" || text == "on";
        }

        /// <summary>The SOP class UIDs (under sopTag) of the items of the sequence under listTag (each item pairs a SOP class with its settings); null when there are none.</summary>
        public static string[] AllSopsInPairs(IDataObject configuration, uint listTag, uint sopTag)
        {
            IDataObject[] items = DAIUtil.GetDataObjectArrayValue(configuration, listTag);
            if (items == null) return null;
            System.Collections.ArrayList sops = new System.Collections.ArrayList();
            foreach (IDataObject item in items)
            {
                string[] uids = DAIUtil.GetStringArrayValue(item, sopTag);
                if (uids != null) foreach (string uid in uids) if (!string.IsNullOrEmpty(uid) && !sops.Contains(uid)) sops.Add(uid.Trim());
            }
            return sops.Count == 0 ? null : (string[])sops.ToArray(typeof(string));
        }

        /// <summary>The SOP class and transfer syntax lists of the items of the sequence under listTag (one entry per item); when there are none, one entry of the default SOP classes with the default transfer syntaxes.</summary>
        public static void SopTxExtract(IDataObject configuration, uint listTag, uint sopTag, uint txTag, out string[][] sops, out string[][] txs,
            System.Collections.IList defaultSops, string[] defaultTxs, bool mandatory)
        {
            IDataObject[] items = DAIUtil.GetDataObjectArrayValue(configuration, listTag);
            System.Collections.Generic.List<string[]> sopList = new System.Collections.Generic.List<string[]>();
            System.Collections.Generic.List<string[]> txList = new System.Collections.Generic.List<string[]>();
            if (items != null)
                foreach (IDataObject item in items)
                {
                    string[] itemSops = DAIUtil.GetStringArrayValue(item, sopTag);
                    if (itemSops == null) continue;
                    string[] itemTxs = DAIUtil.GetStringArrayValue(item, txTag);
                    sopList.Add(itemSops);
                    txList.Add(itemTxs ?? defaultTxs);
                }
            if (sopList.Count == 0)
            {
                if (mandatory)
                    throw new Zentevik.EvvaVex.Public.Exceptions.FailException("No SOP classes configured under 0x" + listTag.ToString("X8"));
                string[] all = new string[defaultSops == null ? 0 : defaultSops.Count];
                if (defaultSops != null) defaultSops.CopyTo(all, 0);
                sopList.Add(all);
                txList.Add(defaultTxs);
            }
            sops = sopList.ToArray();
            txs = txList.ToArray();
        }

        /// <summary>Per SOP class, the transfer syntax lists it is paired with (entry i of sops with entry i of txs).</summary>
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.IList<string[]>> BuildSopToTxsMap(string[][] sops, string[][] txs)
        {
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.IList<string[]>> map = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IList<string[]>>();
            for (int i = 0; sops != null && i < sops.Length; i++)
            {
                if (sops[i] == null) continue;
                foreach (string sop in sops[i])
                {
                    if (string.IsNullOrEmpty(sop)) continue;
                    System.Collections.Generic.IList<string[]> list;
                    if (!map.TryGetValue(sop.Trim(), out list)) map[sop.Trim()] = list = new System.Collections.Generic.List<string[]>();
                    if (txs != null && i < txs.Length && txs[i] != null) list.Add(txs[i]);
                }
            }
            return map;
        }

        /// <summary>The local node's definition held by a composed configuration (0x30011079).</summary>
        public const uint LocalRepositoryDescriptorTag = 0x30011079;

        /// <summary>The configuration of the parent section: "System" is the local system (ConfigurationAccessLayer.LocalSystem).</summary>
        private static IDataObject Parent(string parent)
        {
            return parent == "System" ? ConfigurationAccessLayer.Instance.LocalSystem : ConfigurationAccessLayer.Instance.GetRepositoryDefinition(parent);
        }

        /// <summary>The value from the configuration, else from the parent section; null when in neither and not mandatory.</summary>
        public static IDataAttributeValue GetAttributeValueInParent(IDataObject configuration, string parent, uint tag, bool mandatory)
        {
            IDataAttributeValue value = GetConfigAttributeValue(configuration, tag, false);
            if (value == null)
                value = GetConfigAttributeValue(Parent(parent), tag, mandatory);
            return value;
        }

        /// <summary>The string from the configuration, else from the parent section; null when in neither and not mandatory.</summary>
        public static string GetStringValueInParent(IDataObject configuration, string parent, uint tag, bool mandatory)
        {
            string value = GetConfigStringValue(configuration, tag, false);
            if (value == null)
                value = GetConfigStringValue(Parent(parent), tag, mandatory);
            return value;
        }

        /// <summary>The string of the local node's definition: the one the configuration holds (0x30011079), else the configured local DICOM node.</summary>
        public static string GetStringValueFromLocalDefinition(IDataObject configuration, uint tag, bool mandatory)
        {
            IDataObject local = null;
            if (configuration != null && configuration.HasAttribute(LocalRepositoryDescriptorTag))
            {
                IDataObject[] items = configuration.GetDataObject(LocalRepositoryDescriptorTag);
                if (items != null && items.Length > 0)
                    local = items[0];
            }
            if (local == null)
                local = ConfigurationAccessLayer.Instance.LocalDICOMNetworkRepository;
            return GetConfigStringValue(local, tag, mandatory);
        }

        /// <summary>TLS certificate (0x30011032), encryption (0x30011033) and authentication (0x30011034) of a configuration; false when no certificate is configured.</summary>
        public static bool GetTLSSecureInfo(IDataObject configuration, out string certificate, out bool encryption, out bool authentication)
        {
            // Tags chosen here (0x300172B0-B2): the code gives 0x30011032 (is archive) and 0x30011033 (maximum number of associations) other meanings.
            certificate = GetConfigStringValue(configuration, 0x300172B0, false);
            string enc = GetConfigStringValue(configuration, 0x300172B1, false);
            string auth = GetConfigStringValue(configuration, 0x300172B2, false);
            encryption = enc != null && (enc.Trim().ToUpperInvariant() == "TRUE" || enc.Trim() == "1");
            authentication = auth == null || auth.Trim().ToUpperInvariant() == "TRUE" || auth.Trim() == "1";
            return !string.IsNullOrEmpty(certificate);
        }

        /// <summary>Repository configuration: the object type (hierarchy level) at which bulk data is clustered, e.g. "SERIES".</summary>
        public const uint BulkClusterLevelTag = 0x300172A0u;

        /// <summary>Repository configuration: whether objects pushed into it are filtered by its dictionary ("true"/"false").</summary>
        public const uint PushFilteringTag = 0x300172A1u;

        /// <summary>The configured bulk-data cluster level, null when none is configured.</summary>
        public static string GetConfiguredBulkClusterLevel(IDataObject configuration)
        {
            return GetConfigStringValue(configuration, BulkClusterLevelTag, false);
        }

        /// <summary>As GetConfiguredBulkClusterLevel(configuration), for the repository of the id.</summary>
        public static string GetConfiguredBulkClusterLevel(string repositoryId)
        {
            return GetConfiguredBulkClusterLevel(Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.ConfigurationAccessLayer.GetRepositoryDefinition(repositoryId));
        }

        /// <summary>Repository configuration: the tag that holds the storage-commitment status of its objects.</summary>
        public const uint StorageCommitStatusTag = 0x30017252u;

        /// <summary>The tag the repository of the id configures for the storage-commitment status of its objects; 0 when none is configured.</summary>
        public static uint GetConfiguredStorageCommitStatusTag(string repositoryId)
        {
            IDataObject configuration = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.ConfigurationAccessLayer.GetRepositoryDefinition(repositoryId);
            bool found = false;
            uint tag = configuration == null ? 0u : DAIUtil.GetUInt32Value(configuration, StorageCommitStatusTag, ref found);
            return found ? tag : 0u;
        }

        /// <summary>True when pushed objects must be filtered by the target's dictionary: as the target configures it, else when source and target have different native broker contexts.</summary>
        public static bool NeedTargetPushFiltering(IDataObject sourceConfiguration, IDataObject targetConfiguration)
        {
            if (targetConfiguration != null && targetConfiguration.HasAttribute(PushFilteringTag))
                return GetConfigBooleanValue(targetConfiguration, PushFilteringTag, false);
            return DetermineNativeBrokerContext(sourceConfiguration) != DetermineNativeBrokerContext(targetConfiguration);
        }
    }
}
