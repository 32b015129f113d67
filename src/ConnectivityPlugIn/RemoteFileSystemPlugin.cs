using System;
using System.Collections;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    /// <summary>
    /// Remote file system plugin class, this class implements the <see cref="IDICOMFileSystem"/>
    /// 
    /// Remote access class uses <see cref="ChannelFactory"/> class to connect to WCF server by providing necessary binding.
    /// Binding and Service URI attributes are obtained from <see cref="IContextAccess"/> interface implementation.
    /// </summary>
    public class RemoteFileSystemPlugin : IDICOMFileSystem, IContextAccess, IContextData, IDisposable
    {
        /// <summary>
        /// Default service uri, in case service uri is not explicitly specified in config and not received as argument, this default uri will be used to connect to server.
        /// </summary>
        private const string defaultServiceUri = "FileTransferService";

        /// <summary>
        /// WCF channel proxy
        /// </summary>
        private ChannelFactory<IRemoteFileSystem> proxy;

        /// <summary>
        /// Remote file system, WCF object transparent proxy
        /// </summary>
        private IRemoteFileSystem remoteFileSystem;

        /// <summary>
        /// Port number of the service binding
        /// </summary>
        private int portNo = -1;

        /// <summary>
        /// Context object are stored in a hashtable using this object.
        /// </summary>
        private UIntKeyArrayHashtable contextObjects;
        /// <summary>
        /// IP address to connect the service
        /// </summary>
        private string hostName;

        /// <summary>
        /// Service URI
        /// </summary>
        private string serviceUri;

        /// <summary>
        /// Flag to denote if proxy has been created
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Implements IContextData interface - datamember ContextData.
        /// </summary>
        private IDataObject contextData;

        /// <summary>
        /// Creates a proxy to remote file system service hosted in appserver
        /// </summary>
        private void Init()
        {
            // Every failure inside setup is caught and logged here, so Init never throws;
            // isInitialized stays false and the next call retries.
            try
            {
                Log.LogDebug(LogEvent.remoteDeletePlugin, "Initializing WCF connection");
                if (ContainsTag(805377263u))
                {
                    Uri uri = new Uri(this[805377263u].ToString());
                    string transport = null;
					try 
					{
						// A parse failure is only logged, and setup continues with any values
						// already assigned.
						BindingUtilities.ParseUri(uri, out transport,out hostName, out portNo, out serviceUri);
					}
					catch(Exception)
					{
						Log.LogFailed(LogEvent.remoteFileSystemPlugin, "Error occured while parsing the plug-in config:" + uri.ToString()); 
					}
                    if (string.IsNullOrEmpty(serviceUri))
                    {
                        Log.LogWarning(LogEvent.remoteFileSystemPlugin, "serviceUri not set , default used :" + defaultServiceUri);
                        serviceUri = defaultServiceUri;
                    }
                    // Override hostname
                    if (ContainsTag(805376049u))
                    {
                        // The host and port tags are applied after parsing, so they take
                        // precedence over the values in the URI.
                        hostName = this[805376049u].ToString();
                    }

                    // Override  port no
                    if (ContainsTag(805376041u))
                    {
                        string portstr = this[805376041u].ToString();
                        // On a failed parse portNo becomes 0, but the throw ends setup before it
                        // is used.
                        if (!Int32.TryParse(portstr, out portNo))
                        {
                            Log.LogFailed(LogEvent.remoteFileSystemPlugin, "PortNo not valid: " + portstr);
                            throw new ArgumentException("Port No not vaild: " + portstr);
                        }

                    }

                    // Now see if we need to modify the service Uri.
                    if (ContainsTag(805397410u))
                    {
                        string uriPrefix = this[805397410u].ToString();

                        // IndexOf finds the first slash, so only the leading segment is replaced.
                        // For example, "a/b/Svc" with prefix "p" becomes "p/b/Svc".
                        int lastSlashIndex = serviceUri.IndexOf('/');

                        if (lastSlashIndex != -1)
                        {
                            serviceUri = serviceUri.Remove(0, lastSlashIndex + 1);
                        }

                        serviceUri = uriPrefix + "/" + serviceUri;
                    }
                    Binding binding = BindingUtilities.CreateBinding(transport);

                    string endPointbaseAddress = BindingUtilities.GetEndPointBaseAddress(transport, hostName, portNo, serviceUri);
                    
                    proxy = new ChannelFactory<IRemoteFileSystem>(binding, endPointbaseAddress);
                    
                    remoteFileSystem = proxy.CreateChannel();

                    string tempStr = "Transparent Proxy obtained for Server {\n IPAddress: " + hostName + "\n PortNo: " + portNo + "\n Service URI:" + serviceUri + "\n ResourceRequest: FileSystem \n}";

					Log.LogDebug(LogEvent.remoteFileSystemPlugin, tempStr);
					
					// The flag is set only after the channel is created, so a failed setup is
					// retried on the next call.
					isInitialized = true;
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteFileSystemPlugin, "Plugin Configuration not availb" +
                        "le");
                }
            }
            catch (Exception e)
            {
                Log.LogFailed(LogEvent.remoteFileSystemPlugin, e.Message, e);
            }
        }

        /// <summary>
        /// Drops a faulted channel so that the next call creates a new one
        /// </summary>
        /// <returns>True if the channel was faulted and has been dropped</returns>
        private bool IsChannelFaulted()
        {
            ICommunicationObject channel = remoteFileSystem as ICommunicationObject;
            if (channel == null || channel.State != CommunicationState.Faulted)
                return false;

            channel.Abort();
            if (proxy != null)
                proxy.Abort();
            proxy = null;
            remoteFileSystem = null;
            isInitialized = false;
            return true;
        }


        #region IDICOMFileSystem Members

        /// <summary>
        /// Collects the information regarding the amount of free space left over in the Server
        /// </summary>
        /// <returns>Amount of free space available</returns>
        public long AvailableFreeSpace
        {
            get
            {
                // A return value of 0 is ambiguous: it means either an error or no connection, as
                // well as an actual zero reading. The value is in kilobytes, per the variable
                // name.
                long freeSpaceInKiloBytes = 0;

                try
                {
                    // Init is not locked here, so concurrent first calls may each create a channel
                    // factory.
                    if (!isInitialized || IsChannelFaulted())
                        Init();

                    if (remoteFileSystem != null)
                    {
                        Log.LogDebug(LogEvent.remoteFileSystemPlugin, "Requesting Server for getting total free space");

                        // Get Home Dir from IContextData
                        string homeDir = null;
                        if (contextData != null)
                        {
                            homeDir = DAIUtil.GetStringValue(contextData, 805376036u);
                        }

                        Log.LogDebug(LogEvent.remoteFileSystemPlugin, "HomeDir from IContextData: " + homeDir);

                        // Get available free space
                        freeSpaceInKiloBytes = remoteFileSystem.GetAvailableFreeSpace(homeDir);
                        
                        Log.LogDebug(LogEvent.remoteFileSystemPlugin, "Free Space amount retrieved");
                    }
                    else
                    {
                        Log.LogFailed(LogEvent.remoteFileSystemPlugin, "WCF connection not established");
                    }
                }
                catch (Exception e)
                {
                    string errorMessage = "Error while retrieving total free space" + e.Message;

                    // Exception text may contain patient details, so it is anonymized before
                    // logging.
                    Log.LogFailed(LogEvent.remoteFileSystemPlugin, PatientAnonymization.AnonymizePatientInfoForDeployment(errorMessage), e);
                }

                return freeSpaceInKiloBytes;
            }
        }

        /// <summary>
        /// Collects the information regarding the total capacity in the Server
        /// </summary>
        /// <returns>Capacity of the Server</returns>
        public long Capacity
        {
            get
            {
                // A return value of 0 here is likewise ambiguous: it can mean a failure or a real
                // result.
                long total = 0;

                try
                {
                    if (!isInitialized || IsChannelFaulted())
                        Init();

                    if (remoteFileSystem != null)
                    {
                        Log.LogDebug(LogEvent.remoteFileSystemPlugin, "Requesting Server for getting total capacity");

                        // Get Home Dir from IContextData
                        string homeDir = null;
                        if (contextData != null)
                        {
                            homeDir = DAIUtil.GetStringValue(contextData, 805376036u);
                        }

                        Log.LogDebug(LogEvent.remoteFileSystemPlugin, "HomeDir from IContextData: " + homeDir);


                        // Get total capacity available
                        total = remoteFileSystem.GetCapacity(homeDir);
                        
                        Log.LogDebug(LogEvent.remoteFileSystemPlugin, "Total capacity retrieved");
                    }
                    else
                    {
                        Log.LogFailed(LogEvent.remoteFileSystemPlugin, "WCF connection not established");
                    }
                }
                catch (Exception e)
                {
                    string errorMessage = "Error while retrieving total capacity" + e.Message;

                    Log.LogFailed(LogEvent.remoteFileSystemPlugin, PatientAnonymization.AnonymizePatientInfoForDeployment(errorMessage), e);
                }

                return total;
            }
        }


        /// <summary>
        /// Returns the server file list for a specified Path/directory
        /// </summary>
        /// <param name="filePath">File path to read files list from</param>
        /// <returns>Files list</returns>
        public IList GetFileList(string filePath)
        {
            // Null is returned on error or when there is no connection, so callers must handle a
            // null list.
            IList fileList = null;

            try
            {
                if (!isInitialized || IsChannelFaulted())
                    Init();

                if (remoteFileSystem != null)
                {
                    Log.LogDebug(LogEvent.remoteFileSystemPlugin, "Requesting Server for getting file list: " + filePath);

                    // Get Home Dir from IContextData
                    string homeDir = null;
                    if (contextData != null)
                    {
                        homeDir = DAIUtil.GetStringValue(contextData, 805376036u);
                    }

                    Log.LogDebug(LogEvent.remoteFileSystemPlugin, "HomeDir from IContextData: " + homeDir);

                    // Get File List
                    fileList = remoteFileSystem.GetFileList(filePath, homeDir);
                    
                    Log.LogDebug(LogEvent.remoteFileSystemPlugin, "File list retrieved from " + filePath);
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteFileSystemPlugin, "WCF connection not established");
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Error while listing files" + e.Message;

                Log.LogFailed(LogEvent.remoteFileSystemPlugin, PatientAnonymization.AnonymizePatientInfoForDeployment(errorMessage), e);
            }


            return fileList;
        }
        #endregion

        #region IContextAccess Members

        /// <summary>
        /// Indexer to get and set the context objects
        /// </summary>
        public virtual object this[uint tag]
        {
            get
            {
                if (contextObjects == null)
                    return null;

                return contextObjects[tag];
            }
            set
            {
                // The table is created lazily on the first write; readers treat a missing table as
                // empty.
                if (contextObjects == null)
                    contextObjects = new UIntKeyArrayHashtable(8);

                contextObjects[tag] = value;
            }
        }

        object IContextAccess.get_ContextObject(uint tag)
        {
            return this[tag];
        }

        void IContextAccess.set_ContextObject(uint tag, object value)
        {
            this[tag] = value;
        }

        #endregion

        #region IContextAccess Members

        /// <summary>
        /// Removes the given tag from the context
        /// </summary>
        /// <param name="tag">Tag to remove</param>
        public virtual void Remove(uint tag)
        {
            if (contextObjects != null)
            {
                object o = contextObjects[tag];
                contextObjects.Remove(tag);
            }
        }


        #endregion

        #region IContextAccess Members

        /// <summary>
        /// Clears the context objects
        /// </summary>
        public virtual void Clear()
        {
            if (contextObjects != null)
            {
                contextObjects.Clear();
            }
        }

        #endregion

        #region IContextData Members

        /// <summary>
        /// Gets the total number of IContextData Objects
        /// </summary>
        public virtual int Count
        {
            get
            {
                if (contextObjects == null)
                    return 0;

                return contextObjects.Count;
            }
        }

        /// <summary>
        /// Gets the tags of all the items in the context object.
        /// </summary>
        public virtual uint[] Tags
        {
            get
            {
                // An empty context gives null rather than an empty array.
                if (contextObjects == null || contextObjects.Count == 0)
                    return null;

                int count = contextObjects.Count;

                uint[] my_tags = new uint[count];

                contextObjects.GetKeys(my_tags);

                return my_tags;
            }
        }

        /// <summary>
        /// Gets all the context objects in an array of Object
        /// </summary>
        public virtual object[] Objects
        {
            get
            {
                if (contextObjects == null || contextObjects.Count == 0)
                    return null;

                int count = contextObjects.Count;

                object[] my_objects = new object[count];

                contextObjects.CopyTo(my_objects, 0);

                return my_objects;
            }
        }

        #endregion

        #region IContextData Members

        /// <summary>
        /// Checks whether we have that context tag
        /// </summary>
        public virtual bool ContainsTag(uint tag)
        {
            if (contextObjects == null)
                return false;

            return contextObjects.ContainsKey(tag);
        }

        #endregion

        #region IContextData Members

        /// <summary>
        /// Checks whether we have that context object
        /// </summary>
        public virtual bool ContainsObject(object theObject)
        {
            if (contextObjects == null)
                return false;

            return contextObjects.ContainsValue(theObject);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose and close the connection with the service
        /// </summary>
        public void Dispose()
        {
            if (proxy != null)
            {
                // Closing the factory also ends its channels. isInitialized stays true, so later
                // calls do not reconnect.
                proxy.Close();
                proxy = null;
                remoteFileSystem = null;
            }
        }

        #endregion

        #region IContextData Members


        /// <summary>
        /// Gets/sets the context data which is readable or writable
        /// </summary>
        public IDataObject ContextData
        {
            get
            {
                return contextData;
            }

            set
            {
                contextData = value;
            }
        }

        #endregion
    }
}
