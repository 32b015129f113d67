using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace ConnectivityHost
{
    /// <summary>
    /// The file plug-ins of one repository, created the way the platform's file device does it: each
    /// plug-in reference names a context (Access, Store, RepositoryDelete, FileSystem) and an alias;
    /// the Factory creates the alias's class and a plug-in that takes context data gets the home
    /// directory (tag 0x30011024) and one that takes context objects gets the reference's object
    /// location (tag 0x300115EF), such as a remote plug-in's service address.
    /// </summary>
    public class FilePlugins
    {
        public const uint DicomHomeDirTag = 805376036u;

        public IDICOMFileAccess Access;
        public IDICOMFileStore Store;
        public IDICOMFileDelete Delete;
        public IDICOMFileSystem FileSystem;

        public FilePlugins(IDataObject repository)
        {
            string homeDir = DAIUtil.GetStringValue(repository, DicomHomeDirTag);
            var references = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(repository, HostConfig.PluginReferencesTag, false);
            if (references == null) return;
            IDataObject childData = new DataObject("DEFAULT");
            for (int index = 0; index < references.NrOfElements; index++)
            {
                string context = ConfigUtil.GetConfigStringValue(references[index], HostConfig.PluginContextTag, true);
                string alias = ConfigUtil.GetConfigStringValue(references[index], HostConfig.PluginAliasNameTag, true);
                string location = ConfigUtil.GetConfigStringValue(references[index], HostConfig.ObjectLocationTag, false);
                object plugin = Factory.CreateInstance(alias);
                if (plugin is IContextData)
                {
                    DAIUtil.SetStringValue(childData, DicomHomeDirTag, homeDir);
                    ((IContextData)plugin).ContextData = childData;
                }
                if (location != null && plugin is IContextAccess)
                {
                    ((IContextAccess)plugin).set_ContextObject(HostConfig.ObjectLocationTag, location);
                }
                if (context.Equals("Access", StringComparison.OrdinalIgnoreCase)) Access = (IDICOMFileAccess)plugin;
                else if (context.Equals("Store", StringComparison.OrdinalIgnoreCase)) Store = (IDICOMFileStore)plugin;
                else if (context.Equals("RepositoryDelete", StringComparison.OrdinalIgnoreCase)) Delete = (IDICOMFileDelete)plugin;
                else if (context.Equals("FileSystem", StringComparison.OrdinalIgnoreCase)) FileSystem = (IDICOMFileSystem)plugin;
            }
        }
    }
}
