/*
 * Runs a DICOM composite through a chain of anonymization plugins chosen by its SOP class UID. On
 * the first AnonymizeComposite call, Initialize reads per-SOP-class settings and has
 * ComposeConverterSettings build one config object per SOP class, plus a "ForRestSOPS" fallback
 * entry. Convert then creates the plugins named in that config, caches them by class id, and
 * passes the composite through each in turn. The tables are built once per instance, so
 * InParamsData must be set before the first AnonymizeComposite call to take effect.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using System.Collections;
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

    public class AnonymizeController
    {
        /// <summary>
        /// Merged into every composed config; only the value held when Initialize first runs is
        /// used, since the configs are never rebuilt.
        /// </summary>
        private IDataObject inParamsData;

        /// <summary>
        /// This Hash table will be filled With the IConversion Plugin DLL per Incoming SOP class. 
        /// </summary>
        private Hashtable anonymizePlugInPerSopClass;

        /// <summary>
        /// This Hash table caches the instance of the IConversion for the plugin
        /// </summary>
        private Hashtable cacheAnonymizePlugIns;

        /// <summary>
        /// Indicates if Initialize was called
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Assigned as the dictionary of every config object built by ComposeConverterSettings.
        /// </summary>
        private IDataDictionary dictionaryForComposite;

        public AnonymizeController(IDataDictionary dictForComposite)
        {
            this.dictionaryForComposite = dictForComposite;
        }

        /// <summary>
        /// Builds both tables on the first call only, so settings passed on later calls are
        /// ignored. configurationData is consulted only when dicomAnonymizationSettings is null.
        /// </summary>
        private void Initialize(IDataObject dicomAnonymizationSettings, IDataObject configurationData)
        {
            if (!this.initialized)
            {
                IDataObject[] anonymizeSettings = null;
                if (dicomAnonymizationSettings != null)
                {
                    anonymizeSettings = this.GetAnonymizationSettings(dicomAnonymizationSettings);
                }
                else
                {
                    IDataObject anonymizationSettings = DAIUtil.GetDataObjectValue(configurationData, 805376120u);
                    if (anonymizationSettings != null)
                    {
                        anonymizeSettings = this.GetAnonymizationSettings(anonymizationSettings);
                    }
                }

                // Set before the tables are filled, so an exception further down leaves the
                // instance marked initialized and Initialize does not run again.
                this.initialized = true;

                // Create hash table from settings or take default.
                if (anonymizeSettings != null)
                {
                    int settingsCount = anonymizeSettings.Length;
                    // An empty settings array still creates an empty table here, which skips the
                    // default branch below; AnonymizeComposite then finds no entry and returns the
                    // composite unchanged.
                    this.anonymizePlugInPerSopClass = new Hashtable(settingsCount);
                    this.cacheAnonymizePlugIns = new Hashtable(settingsCount);

                    for (int i = 0; i < settingsCount; i++)
                    {
                        string sopClass = DAIUtil.GetStringValue(anonymizeSettings[i], 805376072u);
                        IDataObject ido = this.ComposeConverterSettings(this.inParamsData, dicomAnonymizationSettings, anonymizeSettings[i]);
                        // A repeated SOP class overwrites its earlier entry, and every setting
                        // without a SOP class goes to the fallback key, so the last such setting
                        // wins.
                        if (sopClass != null)
                        {
                            this.anonymizePlugInPerSopClass[sopClass] = ido;
                        }
                        else
                        {
                            this.anonymizePlugInPerSopClass["ForRestSOPS"] = ido;
                        }
                    }
                }

                // 'No settings' means: create default hashtable using anonymization plugin from the registry
                if (this.anonymizePlugInPerSopClass == null)
                {
                    this.anonymizePlugInPerSopClass = new Hashtable(1);
                    this.cacheAnonymizePlugIns = new Hashtable(1);
                    // Used as the plugin id unless the Anonymize wall holds an anonymizePlugin
                    // value.
                    string anonymizePlugin = "MIPAnonymizationPlugIn";
                    Wall wall = Wall.RootGetWall("Anonymize");
                    if (wall != null)
                    {
                        anonymizePlugin = wall.GetString("anonymizePlugin", anonymizePlugin);
                    }

                    // With no settings objects, this default config carries only InParamsData and
                    // the plugin id written on the next line.
                    IDataObject ido = this.ComposeConverterSettings(this.inParamsData, null, null);
                    ((IDataObjectWriteAccess)ido).SetString(805377130u, 0x10, -1, new string[] { anonymizePlugin });
                    this.anonymizePlugInPerSopClass["ForRestSOPS"] = ido;
                }
            }
        }

        /// <summary>
        /// Layers attributes in a fixed order: the shared object settings, then the SOP-specific
        /// setting, then inParamsData, and tag 805376147u is removed before inParamsData is added.
        /// </summary>
        private IDataObject ComposeConverterSettings(IDataObject inParamsData, IDataObject dicomAnonymizationSettings, IDataObject sopSpecifiSetting)
        {
            IDataObject configData = DataItemsFactoryUtil.CreateDataObject("ConfigObject", null, null);
            ((ISetDictionary)configData).Dictionary = this.dictionaryForComposite;
            IDataObject settingsObjSetting = null;
            if (dicomAnonymizationSettings != null)
            {
                settingsObjSetting = this.GetAnonymizationObjectSettings(dicomAnonymizationSettings);
            }

            if (settingsObjSetting != null)
            {
                uint[] tags = settingsObjSetting.AttributeTags;
                DataItemsFactoryUtil.CopyAttributesViaReadAccess(settingsObjSetting as IDataObjectReadAccess, configData as IDataObjectWriteAccess, configData as IDataObjectAttributeModify, tags, null, null);
            }

            if (sopSpecifiSetting != null)
            {
                uint[] tags = sopSpecifiSetting.AttributeTags;
                DataItemsFactoryUtil.CopyAttributesViaReadAccess(sopSpecifiSetting as IDataObjectReadAccess, configData as IDataObjectWriteAccess, configData as IDataObjectAttributeModify, tags, null, null);
            }

            ((IDataObjectWriteAccess)configData).RemoveTag(805376147u);

            if (inParamsData != null)
            {
                // The attributes are moved from a fresh copy, so inParamsData itself is not the
                // move source and can be reused for each SOP class entry.
                DAIUpdateUtil.MoveAllAttributes(DataItemsFactoryUtil.CopyDataObject(inParamsData, null, null), configData, false);
            }

            return configData;
        }

        /// <summary>
        /// Returns the data object under tag 805377165u, or null when the input or that value is
        /// absent.
        /// </summary>
        private IDataObject GetAnonymizationObjectSettings(IDataObject dicomAnonymizationSettings)
        {
            IDataObject settingsObject = null;
            if (dicomAnonymizationSettings != null)
            {
                settingsObject = DAIUtil.GetDataObjectValue((dicomAnonymizationSettings), 805377165u);
            }

            return settingsObject;
        }

        /// <summary>
        /// Returns the array under tag 805377129u, or null when the input is null or has no such
        /// value.
        /// </summary>
        private IDataObject[] GetAnonymizationSettings(IDataObject ido)
        {
            IDataObject[] settings = null;
            if (ido != null)
            {
                settings = DAIUtil.GetDataObjectArrayValue(ido, 805377129u);
            }

            return settings;
        }

        /// <summary>
        /// Applies the plugins in array order as a pipeline: each plugin receives the previous
        /// plugin's output. A null id array returns the composite untouched.
        /// </summary>
        private IDataObject Convert(string[] pluginCOMClassID, IDataObject configData, IDataObject composite)
        {
            if (pluginCOMClassID != null)
            {
                for (int i = 0, length = pluginCOMClassID.Length; i < length; i++)
                {
                    string pluginClass = pluginCOMClassID[i];
                    // The cache is shared by all SOP class entries, so one instance per class id
                    // serves several configs; that is why ContextData is reassigned before every
                    // use.
                    IConversion plugin = (IConversion)this.cacheAnonymizePlugIns[pluginClass];
                    if (plugin == null)
                    {
                        // Instances are cached by class id across calls; the context data is set
                        // to the current configuration before each use.
                        plugin = (IConversion)Factory.CreateInstance(pluginClass);
                        // When no instance can be created, nothing is cached and this plugin is
                        // skipped, leaving the composite as it was.
                        if (plugin != null)
                        {
                            this.cacheAnonymizePlugIns[pluginClass] = plugin;
                        }
                    }

                    if (plugin != null)
                    {
                        IContextData contextPlugin = plugin as IContextData;
                        if (contextPlugin != null)
                        {
                            contextPlugin.ContextData = configData;
                        }

                        if (LogEvent.anonymizeController.isOn)
                        {
                            Log.LogInfo(LogEvent.anonymizeController, "Anonymizing Composite type " + composite.Type + " using Plugin CLSID: " + pluginClass);
                        }

                        composite = plugin.Convert(composite);
                        if (composite == null)
                        {
                            // A plugin returning null aborts the whole pipeline rather than
                            // passing null to the next plugin.
                            throw new AbsorbedException();
                        }
                    }
                }
            }

            return composite;
        }

        /// <summary>
        /// Write-only; see the note on the backing field about when it must be set.
        /// </summary>
        public IDataObject InParamsData
        {
            set { this.inParamsData = value; }
        }

        /// <summary>
        /// Looks up the config for sopClassUID and falls back to "ForRestSOPS" when there is none.
        /// A null sopClassUID makes the Hashtable indexer throw ArgumentNullException.
        /// </summary>
        public IDataObject AnonymizeComposite(string sopClassUID, IDataObject dicomAnonymizationSettings, IDataObject configurationData, IDataObject composite)
        {
            this.Initialize(dicomAnonymizationSettings, configurationData);

            // Retrieve plugin(s) from hash table; can be one plugin or more plugins (pipeline of plugins)
            var configData = this.anonymizePlugInPerSopClass[sopClassUID] as IDataObject;
            if (configData != null)
            {
                // Tag 805377130u holds the ordered list of plugin class ids run by Convert.
                string[] pluginCOMClassID = ((IDataObjectReadAccess)configData).GetString(805377130u);
                composite = this.Convert(pluginCOMClassID, configData, composite);
            }
            else
            {
                // if no settings because of no dicom anonymization settings then use default settings from the registry.
                var defaultConfigData = this.anonymizePlugInPerSopClass["ForRestSOPS"] as IDataObject;
                // When neither the SOP class entry nor the fallback exists, the composite is
                // returned as passed in.
                if (defaultConfigData != null)
                {
                    string[] defaultPluginCOMClassID = ((IDataObjectReadAccess)defaultConfigData).GetString(805377130u);
                    composite = this.Convert(defaultPluginCOMClassID, defaultConfigData, composite);
                }
            }

            return composite;
        }
    }
}
