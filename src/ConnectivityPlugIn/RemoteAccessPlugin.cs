/*
 * Reads files from a remote server through a WCF channel to IRemoteDataAccess and hands back
 * RemoteReadableStream objects that fetch file data in chunks. Connection settings are tagged
 * objects that callers place through the indexer before the first read; the home directory comes
 * from ContextData. The channel is built lazily by Init, inside a lock on this instance. It is
 * built again when the last one faulted. Init logs and swallows every error, so a failed setup
 * shows up as null streams and not as exceptions. Dispose closes the channel factory.
 */
using System;
using System.IO;
using System.ServiceModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    public class RemoteAccessPlugin : IDICOMFileAccess, IDICOMFileAccessEx, IContextAccess, IContextData, IDisposable
    {
        #region Constructors

        public RemoteAccessPlugin()
        {

        }

        #endregion

        #region Private Data Members

        /// <summary>
        /// Read once per type from the "RemoteAccessPlugin" configuration node and shared by all
        /// instances. ChunkSize is in kilobytes: Init multiplies it by 1024, so 16 gives 16384
        /// bytes.
        /// </summary>
        static Wall myWall = Wall.RootGetWall("RemoteAccessPlugin");
        static int defaultChunkSize = Wall.GetInt(myWall, "ChunkSize", 16);
        static bool useZipCompression = Wall.GetBoolean(myWall, "UseZipCompression", true);
        
        /// <summary>
        /// Holds -1 until Init runs; after that it is the chunk size in bytes.
        /// </summary>
        private int readChunkSize = -1;
        private const string defaultServiceUri = "FileTransferService";
        private IDataObject contextData;
        private ChannelFactory<IRemoteDataAccess> proxy;
        private IRemoteDataAccess remoteDataAccess;
        private UIntKeyArrayHashtable contextObjects;
        private int portNo;
        private string hostName;
        private string serviceUri;
        /// <summary>
        /// True only after a channel was created. IsChannelFaulted resets it so that the next read
        /// calls Init again.
        /// </summary>
        private bool isInitialized = false;

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the connection from the tagged settings. It parses ServiceUri, lets ServerName
        /// and ServerPort override the parsed host and port, prefixes ServiceUriSuffix, then
        /// creates the binding, the factory and the channel, and finally computes readChunkSize.
        /// </summary>
        private void Init()
        {
            try
            {
                Log.LogDebug(LogEvent.remoteAccessPlugin, "Initializing WCF connection");

                // Without a ServiceUri tag no channel is set up and isInitialized stays false, so
                // every later read call runs Init again.
                if (this.ContainsTag((uint)DataAccessTags.ServiceUri))
                {
                    Uri inInfo = new Uri(this[(uint)DataAccessTags.ServiceUri].ToString());
                    string protocol = null;
                    try
                    {
                        // A parse failure is only logged. The override tags and the default
                        // service name below can still supply host, port and service.
                        BindingUtilities.ParseUri(inInfo, out protocol, out hostName, out portNo, out serviceUri);
                    }
                    catch(Exception)
                    {
                        Log.LogFailed(LogEvent.remoteAccessPlugin, "Error occured while parsing the plug-in config:"+inInfo.ToString());
                    }
                    
                    if (string.IsNullOrEmpty(serviceUri))
                    {
                        Log.LogWarning(LogEvent.remoteAccessPlugin, "serviceUri not set , default used :" + defaultServiceUri);
                        serviceUri = defaultServiceUri;
                    }


                    if (this.ContainsTag((uint)DataAccessTags.ServerName))
                    {
                        hostName = this[(uint)DataAccessTags.ServerName].ToString();
                    }
                    if (this.ContainsTag((uint)DataAccessTags.ServerPort))
                    {
                        string strPortNo =this[(uint)DataAccessTags.ServerPort].ToString();

                        // A port that is not a number throws. The outer catch logs it, and no
                        // channel is created.
                        if (!Int32.TryParse(strPortNo, out portNo))
                        {
                            Log.LogFailed(LogEvent.remoteAccessPlugin, "PortNo not valid: " + strPortNo);
                            throw new ArgumentException("Port No not vaild: " + strPortNo);
                        }
                    }

                    if (this.ContainsTag((uint)DataAccessTags.ServiceUriSuffix))
                    {
                        string serviceUriSuffix = this[(uint)DataAccessTags.ServiceUriSuffix].ToString();
                        // Example: serviceUri "a/FileTransferService" with suffix "x" first loses
                        // "a/" and becomes "x/FileTransferService". Without a '/',
                        // "FileTransferService" also becomes "x/FileTransferService".
                        int index = serviceUri.IndexOf('/');
                        if (index != -1)
                        {
                            serviceUri = serviceUri.Remove(0, index + 1);
                        }
                        serviceUri = serviceUriSuffix + "/" + serviceUri;
                    }

                    System.ServiceModel.Channels.Binding binding = BindingUtilities.CreateBinding(protocol);

                    string endPointBaseAddress = BindingUtilities.GetEndPointBaseAddress(protocol, hostName, portNo, serviceUri);
                    proxy = new ChannelFactory<IRemoteDataAccess>(binding, endPointBaseAddress);
                    remoteDataAccess = proxy.CreateChannel();
                    isInitialized = true;
                    Log.LogDebug(LogEvent.remoteAccessPlugin, "Transparent Proxy obtained for Server {" + "\n IPAddress: " + hostName + "\n PortNo: " + portNo + "\n Service URI:" + serviceUri + "\n ResourceRequest: DataAccess \n}");
                    
                    if (this.ContainsTag((uint)DataAccessTags.ServerChunkSize))
                    {
                        string sChunkSize = this[(uint)DataAccessTags.ServerChunkSize].ToString();
                        // TryParse writes 0 to readChunkSize on failure, and the next line
                        // replaces it with the configured default.
                        if (!Int32.TryParse(sChunkSize, out readChunkSize))
                        {
                            Log.LogWarning(LogEvent.remoteAccessPlugin, "Invalid argument " +
                                (uint)DataAccessTags.ServerChunkSize + ": value {" + sChunkSize + "} , skipping the argument");
                            readChunkSize = defaultChunkSize;
                        }
                    }
                    else
                    {
                        readChunkSize = defaultChunkSize;
                    }
                    // Each branch above assigns readChunkSize before this line, so running Init
                    // again after a fault does not multiply it twice. Example: 16 gives 16384
                    // bytes.
                    readChunkSize *= 1024;
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteAccessPlugin, "Plugin Configuration not available");
                }
            }

            catch (Exception e)
            {
                // Every setup error ends here, which leaves remoteDataAccess null or unchanged.
                Log.LogFailed(LogEvent.remoteAccessPlugin, e.Message, e);
            }          
        }

        /// <summary>
        /// Drops a faulted channel so that the next call creates a new one
        /// </summary>
        /// <returns>True if the channel was faulted and has been dropped</returns>
        private bool IsChannelFaulted()
        {
            // Abort is used and not Close, because a WCF channel in the Faulted state cannot be
            // closed normally. Dropping both references makes the next call build a new channel.
            ICommunicationObject channel = remoteDataAccess as ICommunicationObject;
            if (channel == null || channel.State != CommunicationState.Faulted)
                return false;

            channel.Abort();
            if (proxy != null)
                proxy.Abort();
            proxy = null;
            remoteDataAccess = null;
            isInitialized = false;
            return true;
        }

        #endregion

        #region IDICOMFileAccess Members

        /// <summary>
        /// Creates a stream that reads the given file from the remote server.
        /// </summary>
        /// <param name="filePath">Path of the file, relative to the home directory</param>
        /// <returns>The remote stream, or null on error</returns>
        public Stream GetReadableStream(string filePath)
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start GetReadableStream: " + filePath);
            RemoteReadableStream remoteStream = null;
            try
            {
                lock (this)
                {
                    // Because of the short-circuit, the fault check runs only on an instance that
                    // is already initialized.
                    if (!isInitialized || IsChannelFaulted())
                    {
                        Init();
                    }
                }

                if (remoteDataAccess != null)
                {
                    string homeDir = null;
                    if (contextData != null)
                    {
                        homeDir = DAIUtil.GetStringValue(contextData, (uint)DataAccessTags.ContextHomeDir);
                    }

                    Log.LogDebug(LogEvent.remoteAccessPlugin, "HomeDir from IContextData: " + homeDir);


                    remoteStream = new RemoteReadableStream(remoteDataAccess, filePath, readChunkSize, useZipCompression, homeDir);
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteAccessPlugin, "WCF connection not established");
                }
            }
            catch (EndpointNotFoundException endPointNotFoundException)
            {
                // Reports the host, port and service that were tried, which makes it easy to spot
                // a wrong address in the configuration.
                string message = "Server not found {\n IPAddress:" + hostName +
                    "\n Port No:" + portNo +
                    "\n Service URI:" + serviceUri +
                    "\n Message:" + endPointNotFoundException.Message +
                    "\n}";
                Log.LogFailed(LogEvent.remoteAccessPlugin, message);
            }
            catch (Exception exception)
            {
                Log.LogFailed(LogEvent.remoteAccessPlugin, "Error Creating remote Stream", exception);
            }

            Log.LogDebug(LogEvent.remoteAccessPlugin, "End GetReadableStream: " + filePath);
            return remoteStream;
        }

        #endregion

        #region IDICOMFileAccessEx Members

        /// <summary>
        /// Bulk API to get multiple filestreams in one WCF call to the server
        /// </summary>
        public Stream[] GetMultipleReadableStreams(string[] filePaths, int readChunkSize)
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start GetMultipleReadableStreams: " + filePaths);

            // filePaths.Length runs outside the try, so a null array throws to the caller and is
            // not logged here.
            int numFiles = filePaths.Length;
            Stream[] remoteStreams = new Stream[numFiles];

            try
            {
                lock (this)
                {
                    if (!isInitialized || IsChannelFaulted())
                    {
                        Init();
                    }
                }

                byte[][] buffers = new byte[numFiles][];
                long[] totalLengths = new long[numFiles];

                // The parameter hides the field, so this.readChunkSize is the configured size in
                // bytes. For example, passing 0 uses 16384 when the default is in effect.
                if (readChunkSize <= 0)
                {
                    readChunkSize = this.readChunkSize;
                }

                string homeDir = null;
                if (contextData != null)
                {
                    homeDir = DAIUtil.GetStringValue(contextData, (uint)DataAccessTags.ContextHomeDir);
                }

                Log.LogDebug(LogEvent.remoteAccessPlugin, "HomeDir from IContextData: " + homeDir);


                // The server fills buffers and totalLengths through ref, and returns the byte
                // count of each file's first chunk. With compression on, those counts are
                // compressed sizes that the stream constructor decompresses.
                int[] nReads = remoteDataAccess.ReadBytesFromFiles(filePaths, ref buffers, readChunkSize, useZipCompression, ref totalLengths,homeDir);

                if (remoteDataAccess != null)
                {
                    for (int i = 0; i < numFiles; i++)
                    {
                        // All streams share the one channel, so a later fault affects all of them.
                        remoteStreams[i] = new RemoteReadableStream(remoteDataAccess, filePaths[i], readChunkSize, useZipCompression, buffers[i], nReads[i], totalLengths[i], homeDir);
                    }
                }
                else
                {
                    Log.LogFailed(LogEvent.remoteAccessPlugin, "WCF connection not established");
                }
            }
            catch (EndpointNotFoundException endPointNotFoundException)
            {
                string message = "Server not found {\n IPAddress:" + hostName +
                    "\n Port No:" + portNo +
                    "\n Service URI:" + serviceUri +
                    "\n Message:" + endPointNotFoundException.Message +
                    "\n}";
                Log.LogFailed(LogEvent.remoteAccessPlugin, message);
            }
            catch (Exception exception)
            {
                Log.LogFailed(LogEvent.remoteAccessPlugin, "Error Creating remote Stream", exception);
            }

            Log.LogDebug(LogEvent.remoteAccessPlugin, "End GetMultipleReadableStreams: " + filePaths);
            return remoteStreams;

        }


        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closes the factory and drops the channel. Streams handed out earlier keep their own
        /// reference to the channel object.
        /// </summary>
        public void Dispose()
        {
            if (proxy != null)
            {
                proxy.Close();
                proxy = null;
                remoteDataAccess = null;
            }
        }

        #endregion

        #region IContextAccess Members

        /// <summary>
        /// The table is created on the first set with capacity 8. Until then, reads return null and
        /// the other members report an empty context.
        /// </summary>
        public virtual object this[uint tag]
        {
            get
            {
                if (contextObjects == null)
                {
                    return null;
                }
                else
                {
                    return contextObjects[tag];
                }
            }
            set
            {
                if (contextObjects == null)
                {
                    contextObjects = new UIntKeyArrayHashtable(8);
                }

                contextObjects[tag] = value;
            }
        }

        /// <summary>
        /// Explicit interface accessors that forward to the indexer above.
        /// </summary>
        object IContextAccess.get_ContextObject(uint tag)
        {
            return this[tag];
        }
        void IContextAccess.set_ContextObject(uint tag, object value)
        {
            this[tag] = value;
        }

        public virtual void Remove(uint tag)
        {
            if (contextObjects != null)
            {
                contextObjects.Remove(tag);
            }
        }

        public virtual void Clear()
        {
            if (contextObjects != null)
            {
                contextObjects.Clear();
            }
        }

        public virtual int Count
        {
            get
            {
                if (contextObjects == null)
                {
                    return 0;
                }
                else
                {
                    return contextObjects.Count;
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when no tags are stored.
        /// </summary>
        public virtual uint[] Tags
        {
            get
            {
                if (contextObjects == null || contextObjects.Count == 0)
                {
                    return null;
                }
                else
                {
                    int count = contextObjects.Count;
                    uint[] tags = new uint[count];
                    contextObjects.GetKeys(tags);
                    return tags;
                }
            }
        }

        /// <summary>
        /// Like Tags, this returns null when the table is empty. Otherwise the values are copied
        /// into a new array.
        /// </summary>
        public virtual object[] Objects
        {
            get
            {
                if (contextObjects == null || contextObjects.Count == 0)
                {
                    return null;
                }
                else
                {
                    int count = contextObjects.Count;
                    object[] objects = new object[count];
                    contextObjects.CopyTo(objects, 0);
                    return objects;
                }
            }
        }

        public virtual bool ContainsTag(uint tag)
        {
            if (contextObjects == null)
            {
                return false;
            }
            else
            {
                return contextObjects.ContainsKey(tag);
            }
        }

        public virtual bool ContainsObject(object theObject)
        {
            if (contextObjects == null)
            {
                return false;
            }
            else
            {
                return contextObjects.ContainsValue(theObject);
            }
        }

        #endregion

        #region IContextData Members

        /// <summary>
        /// Only the ContextHomeDir value of this object is used, and it is read at each stream
        /// request.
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
