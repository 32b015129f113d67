using System;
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
    /// Remote delete plugin class, this class implements the <see cref="IDICOMFileDelete"/>
    /// 
    /// Remote access class uses <see cref="ChannelFactory"/> class to connect to WCF server by providing necessary binding.
    /// Binding and Service URI attributes are obtained from <see cref="IContextAccess"/> interface implementation.
    /// </summary>
    public class RemoteDeletePlugin : IDICOMFileDelete, IContextAccess, IContextData, IDisposable
    {
        /// <summary>
        /// Default service uri, in case service uri is not explicitly specified in config and not received as argument, this default uri will be used to connect to server.
        /// </summary>
        private const string defaultServiceUri = "FileTransferService";

        /// <summary>
        /// WCF channel proxy
        /// </summary>
        private ChannelFactory<IRemoteFileDelete> proxy;

        /// <summary>
        /// Remote file delete, WCF object transparent proxy
        /// </summary>
        private IRemoteFileDelete remoteFileDelete;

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
        /// Creates a proxy to remote file delete service hosted in appserver
        /// </summary>
        private void Init()
        {
            // Every failure inside setup is caught and logged here, so Init never throws to its
            // caller; on failure isInitialized stays false and the next public call tries Init
            // again.
            try
            {
                Log.LogDebug(LogEvent.remoteDeletePlugin, "Initializing WCF connection");
                // Without this configuration tag nothing is built, remoteFileDelete stays null and
                // DeleteFile only logs that the connection is not established.
                if (ContainsTag(805377263u))
                {
                    // The Uri constructor throws on a malformed value; that lands in the outer
                    // catch, so no proxy is created.
                    Uri uri = new Uri(this[805377263u].ToString());
                    string transport = null;
					try 
					{
						// A parse failure is only logged and setup goes on with whatever values
						// were set before the throw, so transport may still be null when the
						// binding is created.
						BindingUtilities.ParseUri(uri, out transport, out hostName, out portNo, out serviceUri);
					}
					catch(Exception)
					{
						Log.LogFailed(LogEvent.remoteDeletePlugin, "Error occured while parsing the plug-in config:" + uri.ToString()); 
					}

                    // An empty service path falls back to the default name, so the prefix step
                    // below always has a string to work on.
                    if (string.IsNullOrEmpty(serviceUri))
                    {
                        Log.LogWarning(LogEvent.remoteDeletePlugin, "serviceUri not set , default used :" + defaultServiceUri);
                        serviceUri = defaultServiceUri;
                    }
                    // Override hostname
                    if (ContainsTag(805376049u))
                    {
                        // The host and port tags are applied after parsing, so they take
                        // precedence over the values in the configured URI.
                        hostName = this[805376049u].ToString();
                    }

                    // Override  port no
                    if (ContainsTag(805376041u))
                    {
                        string portstr = this[805376041u].ToString();
                        // TryParse sets portNo to 0 when it fails, but the throw stops setup
                        // before the zero could be used.
                        if (!Int32.TryParse(portstr, out portNo))
                        {
                            Log.LogFailed(LogEvent.remoteDeletePlugin, "PortNo not valid: " + portstr);
                            throw new ArgumentException("Port No not vaild: " + portstr);
                        }

                    }

                    // Now see if we need to modify the service Uri.
                    if (ContainsTag(805397410u))
                    {
                        string uriPrefix = this[805397410u].ToString();

                        // IndexOf finds the first slash, not the last one, so only the leading
                        // segment is dropped. For example, "a/b/Svc" with prefix "p" becomes
                        // "p/b/Svc".
                        int lastSlashIndex = serviceUri.IndexOf('/');

                        if (lastSlashIndex != -1)
                        {
                            serviceUri = serviceUri.Remove(0, lastSlashIndex + 1);
                        }

                        // When there is no slash the whole path is kept. For example,
                        // "FileTransferService" with prefix "p" becomes "p/FileTransferService".
                        serviceUri = uriPrefix + "/" + serviceUri;
                    }
                    Binding binding = BindingUtilities.CreateBinding(transport);

                    string endPointbaseAddress = BindingUtilities.GetEndPointBaseAddress(transport, hostName, portNo, serviceUri);
                    
                    proxy = new ChannelFactory<IRemoteFileDelete>(binding, endPointbaseAddress);
                   
                    // This flag is set only after the channel exists, so a partial setup is
                    // retried on the next call.
                    remoteFileDelete = proxy.CreateChannel();

                    string tempStr = "Transparent Proxy obtained for Server {\n IPAddress: " + hostName + "\n PortNo: " + portNo + "\n Service URI:" + serviceUri + "\n ResourceRequest: RepositoryDelete \n}";

					Log.LogDebug(LogEvent.remoteDeletePlugin, tempStr);
					
					isInitialized = true;
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteDeletePlugin, "Plugin Configuration not available");
                }
            }
            catch (Exception e)
            {
                Log.LogFailed(LogEvent.remoteDeletePlugin, e.Message, e); 
            }
        }


        #region IDICOMFileDelete Members

        /// <summary>
        /// Delete a file in the remote server.
        /// The connection with server is established if not initialized.
        /// </summary>
        /// <param name="filePath">File path to be deleted</param>
        /// <returns>Success or failure</returns>
        public bool DeleteFile(string filePath)
        {
            // False is returned both when the server reports failure and when any exception is
            // caught, so callers cannot tell the two cases apart.
            bool deleteComplete = false;

            try
            {
                ICommunicationObject channel = remoteFileDelete as ICommunicationObject;
                if (channel != null && channel.State == CommunicationState.Faulted)
                {
                    Log.LogWarning(LogEvent.remoteDeletePlugin, "WCF channel faulted, recreating connection");
                    channel.Abort();
                    proxy.Abort();
                    proxy = null;
                    remoteFileDelete = null;
                    isInitialized = false;
                }

                // Init runs lazily on first use and is not locked here, so concurrent first calls
                // may each build a channel factory.
                if (!isInitialized)
                    Init();

                if (remoteFileDelete != null)
                {
                    Log.LogDebug(LogEvent.remoteDeletePlugin, "Requesting Server for deleting file: " + filePath);

                    // Get Home Dir from IContextData
                    string homeDir = null;
                    if (contextData != null)
                    {
                        // The home directory is optional; it is null when there is no context
                        // data, and it is passed to the server as is.
                        homeDir = DAIUtil.GetStringValue(contextData, 805376036u);
                    }

                    Log.LogDebug(LogEvent.remoteDeletePlugin, "HomeDir from IContextData: " + homeDir);

                    // Delete file in remote node
                    deleteComplete = remoteFileDelete.DeleteFile(filePath, homeDir);
                    
                    Log.LogDebug(LogEvent.remoteDeletePlugin, "Requested file deleted: " + filePath);
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteDeletePlugin, "WCF connection not established");
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Error deleting remote file" + e.Message;

                // Exception text may contain patient details from the file path, so it is
                // anonymized before logging.
                Log.LogFailed(LogEvent.remoteDeletePlugin, PatientAnonymization.AnonymizePatientInfoForDeployment(errorMessage), e);
            }

            return deleteComplete;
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
                // Closing the factory also closes the channels it created, so the cached channel
                // is cleared with it. isInitialized stays true, so later calls skip Init and only
                // log that no connection exists.
                proxy.Close();
                proxy = null;
                remoteFileDelete = null;
            }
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
                // The table is created lazily on the first write; every reader treats a missing
                // table as an empty context.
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
                // An empty context gives null here rather than an empty array, so callers must
                // check for null.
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
