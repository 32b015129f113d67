using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    /// <summary>
    /// Remote Store plugin class, this class implements the <see cref="IDICOMFileStore"/>
    /// 
    /// Remote Store class uses <see cref="ChannelFactory"/> class to connect to WCF server by providing necessary binding.
    /// Binding and Service URI attributes are obtained from <see cref="IContextAccess"/> interface implementation.
    /// </summary>
    public class RemoteStorePlugin : IDICOMFileStore, IDisposable, IContextAccess, IContextData
    {

        /// <summary>
        /// This chunk size is read once per process from configuration and is expressed in
        /// kilobytes. It falls back to 2048 KB when the setting is not present.
        /// </summary>
        private static Wall myWall = Wall.RootGetWall("RemoteStorePlugin");
        private static int defaultChunkSize = Wall.GetInt(myWall, "WriteChunkSize", 2048);
        
        /// <summary>
        /// Default service uri, in case service uri is not explicitly specified in config and not received as argument, this default uri will be used to connect to server.
        /// </summary>
        private const string defaultServiceUri = "FileTransferService";

        /// <summary>
        /// WCF channel proxy
        /// </summary>
        private ChannelFactory<IRemoteDataStore> proxy;

        /// <summary>
        /// Remote Store, WCF object transparent proxy
        /// </summary>
        private IRemoteDataStore remoteDataStore;

        /// <summary>
        /// Flag to denote if proxy has been created
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Port number of the service binding
        /// </summary>
        private int portNo;

        /// <summary>
        /// Write Chunk Size in Kb, default size is 2 Mb
        /// </summary>
        private int writeChunkSize = -1;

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
        /// Implements IContextData interface - datamember ContextData.
        /// </summary>
        private IDataObject contextData;

        /// <summary>
        /// Creates a proxy to remote data store service hosted in appserver
        /// </summary>
        private void Init()
        {
            // Every failure inside setup is caught and logged here, so Init never throws; a failed
            // setup leaves isInitialized false.
            try
            {
                Log.LogDebug(LogEvent.remoteStorePlugin, "Initializing WCF connection");
                if (ContainsTag(805377263u))
                {
                    Uri uri = new Uri(this[805377263u].ToString());
                    string transport = null;
					try 
					{
						// A parse failure is only logged, and setup continues with the values
						// assigned so far.
						BindingUtilities.ParseUri(uri, out transport, out hostName, out portNo, out serviceUri);
					}
					catch(Exception)
					{
						Log.LogFailed(LogEvent.remoteAccessPlugin, "Error occured while parsing the plug-in config:" + uri.ToString()); 
					}

                    if (string.IsNullOrEmpty(serviceUri))
                    {
                        Log.LogWarning(LogEvent.remoteStorePlugin, "serviceUri not set , default used :" + defaultServiceUri);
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
                        if (!Int32.TryParse(portstr, out portNo))
                        {
                            Log.LogFailed(LogEvent.remoteStorePlugin, "PortNo not valid: " + portstr);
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

                    proxy = new ChannelFactory<IRemoteDataStore>(binding, endPointbaseAddress);
                    
                    remoteDataStore = proxy.CreateChannel();

                    string tempStr = "Transparent Proxy obtained for Server {\n IPAddress: " + hostName + "\n PortNo: " + portNo + "\n Service URI:" + serviceUri + "\n ResourceRequest: DataStore \n}";

					Log.LogDebug(LogEvent.remoteStorePlugin, tempStr);
					
					// The flag is set before the chunk size is computed, but nothing between the
					// two steps can throw once the channel exists.
					isInitialized = true;

                    // Set write chunk size to WCF binding as a multiple of 1KB 
                    if (ContainsTag(805377264u))
                    {
                        string chunkSizeVal = this[805377264u].ToString();

                        // An unparseable value falls back to the configured default. A zero or
                        // negative value passes through unchanged.
                        if (Int32.TryParse(chunkSizeVal, out writeChunkSize) == false)
                        {
                            tempStr = "Invalid argument " + 805377264u + ": value {" + chunkSizeVal + "} , skipping the argument";

                            Log.LogWarning(LogEvent.remoteStorePlugin, tempStr);
                            writeChunkSize = defaultChunkSize;
                        }
                    }
                    else
                    {
                        writeChunkSize = defaultChunkSize;
                    }

                    // Write Chunk size is a multiple of KB
                    writeChunkSize *= 1024;
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteStorePlugin, "Plugin Configuration not available");
                }
            }
            catch (Exception e)
            {
                Log.LogFailed(LogEvent.remoteStorePlugin, e.Message, e);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose and close the connection with the service
        /// </summary>
        public void Dispose()
        {
            if (proxy != null)
            {
                proxy.Close();
                proxy = null;
                remoteDataStore = null;
            }
        }

        #endregion

        #region IDICOMFileStore Members

        /// <summary>
        /// Get writable stream, it generates the file name and creates a stream as destination to write.
        /// The connection with server is established if not initialized.
        /// </summary>
        /// <param name="indicativeFileInfo">Indicative info to generate the file name</param>
        /// <param name="actualFilePath">Location where the data file is stored</param>
        /// <returns>Stream for the generated file</returns>
        public System.IO.Stream GetWritableStream(System.Collections.Generic.IDictionary<int, string> indicativeFileInfo, out string actualFilePath)
        {
            actualFilePath = null;

            RemoteWritableStream wrStream = null;

            try
            {
                Log.LogDebug(LogEvent.remoteStorePlugin, "Getting writable stream from server");

                // acquire lock to avoid race condition in multi-threaded scenario
                lock (this)
                {
                    ICommunicationObject channel = remoteDataStore as ICommunicationObject;
                    if (channel != null && channel.State == CommunicationState.Faulted)
                    {
                        Log.LogWarning(LogEvent.remoteStorePlugin, "WCF channel faulted, recreating connection");
                        channel.Abort();
                        proxy.Abort();
                        proxy = null;
                        remoteDataStore = null;
                        isInitialized = false;
                    }

                    // The lock serialises lazy setup so that concurrent callers build only one
                    // channel factory.
                    if (!isInitialized)
                        Init();
                }

                if (remoteDataStore != null)
                {
                    // Get Home Dir from IContextData
                    string homeDir = null;
                    if (contextData != null)
                    {
                        homeDir = DAIUtil.GetStringValue(contextData, 805376036u);

                        // The home directory is also written into the caller's dictionary, which
                        // changes that dictionary. This step is skipped when there is no context
                        // data.
                        indicativeFileInfo[805376036] = homeDir;
                    }

                    Log.LogDebug(LogEvent.remoteStorePlugin, "HomeDir from IContextData: " + homeDir);

                    // Get actual file path from the server.
                    actualFilePath = remoteDataStore.GenerateFileName(indicativeFileInfo);

                    // A null name from the server means no stream is created, and the method
                    // returns null.
                    if (actualFilePath !=  null)
                        wrStream = new RemoteWritableStream(remoteDataStore, actualFilePath, writeChunkSize);
                    else
                        Log.LogFailed(LogEvent.remoteStorePlugin, "Error while generating file name");
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteStorePlugin, "WCF connection not established");
                }
            }
            catch (EndpointNotFoundException E)
            {
                // A server that cannot be reached is logged with its address details and returns a
                // null stream, not an exception.
                string strEx = "Server not found {\n IPAddress:" + hostName + "\n Port No:" + portNo + "\n Service URI:" + serviceUri + "\n Message:" + E.Message + "\n}";

                Log.LogFailed(LogEvent.remoteStorePlugin, strEx);
            }
            catch (Exception e)
            {
                string exceptionMessage = "Error Creating remote Stream ,Exception: " + e.Message;

                Log.LogFailed(LogEvent.remoteStorePlugin, PatientAnonymization.AnonymizePatientInfoForDeployment(exceptionMessage), e);
            }

            return wrStream;

        }


        /// <summary>
        /// Finalize stream, after all the writing of the file is done in destination this function
        /// can be used to finalize and open the physical file for reading.
        /// </summary>
        /// <param name="fileName">name of the file generated</param>
        /// <returns>Finalized file name</returns>
        public string FinalizeStream(string fileName)
        {
            // There is no initialization or null check here, so this must follow a successful
            // GetWritableStream; otherwise it throws.
            return remoteDataStore.FinalizeStream(fileName);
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
                // An empty context gives null rather than an empty array, so callers must check
                // for null.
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
