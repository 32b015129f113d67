using System;
using System.Text;
using System.Collections.Generic ;
using System.Collections ;
using System.Globalization;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess ;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces ;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.Dicom ;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess ;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access ;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess ;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk  ;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject ;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Dicom ;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities ;
using Zentevik.EvvaVex.Public.Exceptions ;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// Repository connection to a DICOM network source.
	/// Used by DICOM SCU.
	/// Subclasses exists for each SCU.
	/// </summary>
	public abstract class DICOMNetworkDataRepositoryConnection : IDataRepositoryConnection ,
		IDataRepository, IConfigBulkDataFactory, IGetDataDictionary, IDataObjectFactory,
		IDataAttributeFactory, IDataAttributeValueFactory, IDICOMDataRepositoryConnection,
		ISetDictionaryFactory, IConfiguration, IBrokerContext,
		IGetAcceptedAssociation, ISetConnectionUsageContext, IGetVolumeLabel,
		ISetProgressListener, IRequestRoleReversal, IEventReport, ISessionID, IThrottleConnection
	{
	private string roleReversalSOPClassUID = null;
	private static int timeoutForCancelRequest = Wall.RootGetInt ("TimeoutForCancelRequest", -1);

	private static string DICOMNetworkSCURoleReversalSopClassUID = Wall.RootGetString("DICOMNetworkSCURoleReversalSopClassUID", null);

	// Configuration tags
	private const uint applicationContextNameTag = 805376037u;
	private const uint artimValueTag = 805376038u;
	private const uint pduLengthTag = 805376039u;
	private const uint calledAETitleTag = 805376040u;
	private const uint portNumberTag = 805376041u;
	private const uint peerHostnameTag = 805376048u;
	private const uint localHostnameTag = 805376049u;
	private const uint localRepositoryDescriptorTag = 805376121u;
	private const uint associationTimeoutSCUTag = 805376170u;
	private const uint associationTimeoutSCPTag = 805376171u;
	private const uint replyTimeoutTag = 805376172u;
	private const uint acceptedPresentationContextsTag = 805376185u;
	private const uint pairTransferSyntaxTag = 805376032u;
	private const uint pairAbstractSyntaxTag = 805376034u;
	private const uint enableIllegalDICOMTag = 805377050u;
	private const uint enableIllegalDICOMLoggingTag = 805377051u;
	private const uint usageContextTag = 805377096u;
	private const uint commandTimeoutsTag = 805377140u;
	private const uint transferSyntaxListTag = 805769217u;
	private const uint abstractSyntaxListTag = 805769218u;
	private const uint prefSingleTxTag = 805769219u;
	private const uint presentationContextSCUTag = 805769227u;
	private const uint implementationClassUIDTag = 131090u;
	private const uint implementationVersionTag = 131091u;


	// these are fields is required by subclasses
	/// <summary>
	/// The connection to the network resource.
	/// </summary>
	protected internal IDICOMConnection connection;

	/// <summary>
	/// The configuration to use for setting up the connection.
	/// </summary>
	protected internal IDataObject configurationData;

	/// <summary>
	/// The configuration for the peer
	/// </summary>
	protected internal IDataObject dicomPeerConfigurationData;

	/// <summary>
	/// The dictionary factory to be used for creating objects.
	/// Eg. root
	/// </summary>
	protected internal IGetDataDictionary dictionaryFactory;

	/// <summary>
	/// DICOM controller 
	/// Used for sending N-EVENT REPORT requests / responses
	/// </summary>
	protected internal IDICOMController controller;

	/// <summary>
	/// For logging
	/// </summary>
	protected internal string formatClassName;

	/// <summary>
	/// Bulk data factory
	/// </summary>
	protected internal IBulkDataFactory bulkDataFactory;

	/// <summary>
	/// Broker context used for creating objects.
	/// </summary>
	protected internal IBroker contextBroker;

	protected internal string brokerContext = "DICOM";

		/// <summary>
		/// The default association context to be used.
		/// </summary>
		protected string associationContext = AssociationContextConstants.Default;

		private IPersistentDataObject root;

	internal IComposeConfigSettings composeConfigSettings;

	internal IConfigurationAccessLayer configurationAccessLayer;

	/// <summary>
	/// If there is a null value for PresentationContextArray in the config data then this is used to
	/// set the pres con
	/// </summary>
	protected internal IPresentationContext[] presentationContextArray = null;

		/// <summary>
		/// The IProgressListener to be used to normalizeprogress.
		/// </summary>
		protected internal IProgressListener progressListener;

		protected string sessionStoreID;

		/// <summary>
		/// Constructor
		/// </summary>
		public DICOMNetworkDataRepositoryConnection()
	{
		formatClassName = ToString();
		// The setter also resolves contextBroker, which is why the property is assigned rather
		// than the field.
		BrokerContext = brokerContext;

		composeConfigSettings = (IComposeConfigSettings)Broker.GetBroker(
			"DEFAULT").CreateInstance ("IComposeConfigSettings");
		
		configurationAccessLayer = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.
			Factory.ConfigurationAccessLayer;
		IDataDictionary dictConfig = configurationAccessLayer.Dictionary;

		try
		{
			composeConfigSettings.Init(dictConfig);
		}
		catch (Exception e)
		{
			throw new Exception("Error initializing ComposeConfigSettings. Caught exception " 
				+ e.GetType().FullName, e);
		}

		} // end Constructor

		/// <summary>
		/// indicates the actual type of the DataRepositoryConnection
		/// intended for internal use only
		/// </summary>
		/// <returns></returns>
		public abstract IDataRepositoryConnection ConnectToRepository();

		/// <summary>
		/// Sets the command specific time out to the Connection
		/// </summary>
		/// <param name="connection">Connection object on which the timeout
		/// specifically to be set
		/// </param>
		/// <param name="config"> The config object from where the cmd specific
		/// timeout value has to be set to the associate(connection) object</param>
		protected internal static void SetCommandSpecificTimeout(IDICOMConnection connection,
                                                                IDataObject config, uint cmdType)
		{
		   int specificTimeoutValue =-1;
		 
		 IDataObject networkConfig=(IDataObject)ConfigUtil.GetConfigAttributeValue(config,
		                                              commandTimeoutsTag,false);
		 if(networkConfig !=null)
		 {
			IUInt32 specificTimeout= null;
		   
		   // Each DICOM command field value selects its own timeout attribute in the command
		   // timeouts block. Command values that are not listed leave the timeout at -1.
		   switch(cmdType)
		   {
			  case 0x0020:
				specificTimeout =(IUInt32)ConfigUtil.GetConfigAttributeValue(
			   networkConfig,805377143u,false);break;
			  case 0x0030:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(
			networkConfig,805377144u,false);break;
			  case 0x0021:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377142u,false);break;
			  case 0x0001:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377141u,false);break;
			  case 0x0140:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377149u,false);break;
			  case 0x0100:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377148u,false);break;
			  case 0x0110:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377146u,false);break;
			   case 0x0120:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377150u,false);break;
			   case 0x0130:
				specificTimeout = (IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377147u,false);break;
			   case 0x0150:
				specificTimeout =(IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377151u,false);break;
			   case 0x0FFF:
				specificTimeout =(IUInt32)ConfigUtil.GetConfigAttributeValue(networkConfig,
			 805377145u,false); break;	
		   }
		  
		   if(specificTimeout !=null)
			   specificTimeoutValue =(int)specificTimeout.Value;
		   else if (cmdType == 0x0FFF)  // Cancel is not included in the net-config.txt file.
			   specificTimeoutValue =timeoutForCancelRequest;	// Cancel must wait for result, which has to be waited for maximum over the time it takes for one remote DICOM operations. 
		 }
		  
		  
		  IDICOMAssociateDescriptor assDc = connection.AssociateDescriptor;
		  // The value is always written. When the configuration has no timeout block, -1 replaces
		  // any earlier specific timeout.
		  assDc.SpecificReplyTimeout = specificTimeoutValue;
		}



		#region IDataRepository Members

		/// <summary>
		/// DictionaryFactory property
		/// </summary>
		public virtual IGetDataDictionary DictionaryFactory
		{
			set
			{
				dictionaryFactory = value;
			}
		}


		/// <summary>
		/// ConfigurationData property
		/// </summary>
		public virtual IDataObject ConfigurationData
		{
			get
			{
				return configurationData;
			}
			set
			{
				// Configuration cannot be replaced while a connection exists. Close the connection
				// first.
				if (connection != null)
				{
					StringBuilder msg = new StringBuilder("Connection already established.");
					msg.Append(" Connection must be closed before ").Append(
						"new configuration data can be set.");
					throw new Exception(msg.ToString());
				}
				configurationData = value;
			}
		}

		/// <summary>
		/// Initialization method.
		/// </summary>
		/// <param name="initData">Data used for initialisation.
		/// </param>
		/// <throws>FailException Thrown on failure. </throws>
		public virtual void Init(IDataObject initData)
		{
			// prevent double init
			if (configurationData != null && configurationData != initData)
			{
				StringBuilder msg = new StringBuilder(
                    "DICOMNetworkDataRepositoryConnection");
				msg.Append(" is already initialised with another identity.");
                throw new FailException(msg.ToString());

			}
			if (initData == null)
			{
                throw new FailException("Incomplete initialization information.");
			}
			configurationData = initData;			
		}

		/// <summary>
		/// Root property
		/// Gets the root IDataObject instance.
		/// </summary>
		public virtual IHierarchicalDataObject Root
		{
			get
			{
				if (connection == null)
				{
					throw new NoConnectionException ("Connection is not established.");
				}
				// The root is created once per instance and cached, and it is bound back to this
				// connection. It survives Reset, because Reset does not clear it.
				if (root == null)
				{
					//instantiate a IpersistentDataobject from configuration database for SCU.
					root = (IPersistentDataObject)Broker.GetBroker(
						"DICOM_SCU").CreateInstance(
						"IPersistentDataObject");
					root.Init("ROOT");

					// clinical application ROID
					IPersistentDataObjectInit pd = (IPersistentDataObjectInit)root;
					pd.ROID = "DICOM_SCU_ROOT";


					// -------- Set the connection ----------------------------------
					IDICOMNetworkHierarchicalDataObject hDataObj = 
						(IDICOMNetworkHierarchicalDataObject)root;

					hDataObj.Connection = this;
					//--------------------------------------------------------------

				}
				return root;
			}
		}

		/// <summary>
		/// Close the connection with the repository
		/// </summary>
		/// <throws>Exception Should only be thrown in exceptonal cases. </throws>
		public virtual void CloseRepositoryConnection()
		{
			if (connection == null)
			{
					Log.LogInfo(LogEvent.dicomConnection,
					"Connection is not established.");
				return;
			}
			ReleaseConnection("Disconnecting...");
			Reset();

		} //end CloseRepositoryConnection

		
		/// <summary>
		/// Destructor.
		/// </summary>
		~DICOMNetworkDataRepositoryConnection()
		{
			// A finalizer runs on the finalizer thread. Closing here releases the association even
			// if the owner never called CloseRepositoryConnection.
			if (connection != null) 
			{
				CloseRepositoryConnection();
			}
		}
		#endregion

		#region IConfigBulkDataFactory Members

		/// <summary>
		/// Set the bulk data factory to use.
		/// </summary>
		public virtual IBulkDataFactory BulkDataFactory
		{
			get
			{
				return bulkDataFactory;
			}
			set
			{
				bulkDataFactory = value;
				if (connection != null)
				{
					((IConfigBulkDataFactory)connection).BulkDataFactory = bulkDataFactory;
				}
			}
		}

		#endregion

		#region IGetDataDictionary Members

		/// <summary>
		/// DataDictionaryIdIssuer for this DataRepository
		/// </summary>
		public string DataDictionaryIdIssuer
		{
			get
			{
				if (connection == null)
				{
					throw new NoConnectionException ("Connection is not established.");
				}
				if (dictionaryFactory != null) 
				{
					return dictionaryFactory.DataDictionaryIdIssuer;
				}

				return null;
			}
		}

		/// <summary>
		/// DataDictionaryIdModality for this DataRepository
		/// </summary>
		public string DataDictionaryIdModality
		{
			get
			{
				if (connection == null)
				{
					throw new NoConnectionException ("Connection is not established.");
				}
				if (dictionaryFactory != null) 
				{
					return dictionaryFactory.DataDictionaryIdModality;
				}

				return null;
			}
		}

		/// <summary>
		/// DataDictionaryIdVersion for this DataRepository
		/// </summary>
		public string DataDictionaryIdVersion
		{
			get
			{
				if (connection == null)
				{
					throw new NoConnectionException ("Connection is not established.");
				}
				if (dictionaryFactory != null) 
				{
					return dictionaryFactory.DataDictionaryIdVersion;
				}

				return null;
			}
		}

		/// <summary>
		/// Retrive the Data Dictionary for this Repository
		/// </summary>
		public virtual IDataDictionary Dictionary
		{
			get
			{
				if (connection == null)
				{
					throw new NoConnectionException ("Connection is not established.");
				}
				return dictionaryFactory.Dictionary;
			}
		}		

		#endregion

		#region IDataRepositoryConnection Members
		/// <summary>
		/// Abort any ongoing activity on the repository connection.
		/// </summary>
		public virtual void Abort(byte abortReason)
		{
			if (connection == null)
			{
					Log.LogInfo(LogEvent.dicomConnection,"Connection is not established.");
				return;
			}
			// Abort is sent only while the association state is exactly "associated". In every
			// case the local state is reset afterwards.
			if (connection != null && IdleState)
			{
				try
				{
					((IDICOMAssociate)connection).Abort (abortReason); 
				}
				catch (Exception e)
				{
					if(LogEvent.dicomConnection.isOn ||
						ExceptionHelper.ExceptionNeedsLog (e))
					{
						Log.LogStackTrace(LogEvent.dicomConnection, e);
					}
				}
			}
			Reset();
		}			
		
        /// <summary>
		/// Abort any ongoing activity on the repository connection.
		/// </summary>
		public virtual void Abort()
        {
            Abort(0);
        }

		/// <summary>
		/// Cancel any ongoing activity on the repository connection.
		/// </summary>
		public virtual void Cancel()
		{
		}
		#endregion

		#region IGetRepositoryConfiguration members

		/// <summary>
		/// The configuration for a peer.
		/// </summary>
		public virtual IDataObject DICOMPeerConfigurationData
		{
			get
			{
				return dicomPeerConfigurationData;
			}
		}
		#endregion

		#region IDataObjectFactory members
		/// <summary>
		/// Create a data object of the indicated type.
		/// </summary>
		/// <param name="type">the type of the object acc. to
		/// the dictionary.</param>
		/// <returns>an instance of the requested type.</returns>
		/// <throws>Exception if the requested instance could not be created.
		/// </throws>
		public virtual IDataObject CreateDataObject(string type)
		{
			if (connection == null)
			{
				throw new NoConnectionException ("Connection is not established.");
			}
			return DataItemsFactoryUtil.CreateDataObject(type, Dictionary,
				"DICOM");
		}
		#endregion

		#region IAttributeFactory members
		/// <summary>
		///  Create a IDataAttribute instance.
		/// </summary>
		/// The representationType and the 
		/// dorlelioRepresentation determines the concrete implementation type
		/// of the returned IDataAttribute.
		/// <param name="tag">The tag of the type.</param>
		/// <param name="dorlelioRepresentation">The dorlelioRepresentation 
		/// for the IDataObject.</param>
		/// <param name="dicomRepresentation">The dicom VR representation.</param>
		/// <param name="objectType">The type of the IDataObject.</param>
		/// <returns>a instance of IDataObject.</returns>
		/// <throws>Exception if the requested instance could not be created.
		/// </throws>
		public virtual IDataAttribute CreateDataAttribute(uint tag, 
			int dorlelioRepresentation, int dicomRepresentation, string objectType)
		{
			return DataItemsFactoryUtil.CreateDataAttribute(tag, 
				dorlelioRepresentation, dicomRepresentation, objectType,
				Dictionary, "DICOM");
		}


		#endregion

		#region IDataAttributeValueFactory members
		/// <summary>
		/// Create a IDataAttributeValue instance.
		/// </summary>
		/// <param name="dorlelioRepresentation">The dorlelio representation type 
		/// of the data attribute value. Need to check the supported
		/// representation types.</param>
		/// <param name="tag">The tag of the DataAttributeValue.
		/// Use this type to create the appropriate IDataAttributeValue.</param>
		/// <param name="objectType">The type of the value when e.g.
		/// dorlelioRepresentation is DICOM_SQ.</param>
		/// <returns>An instance of IDataAttributeValue.</returns>
		/// <throws>Exception if the requested instance could not be created.
		/// </throws>
		public virtual IDataAttributeValue CreateDataAttributeValue(
			int dorlelioRepresentation, uint tag, string objectType)
		{
			return DataItemsFactoryUtil.CreateDataAttributeValue(dorlelioRepresentation, 
				tag, objectType, Dictionary, "DICOM");
		}
		#endregion

        #region Inner methods.
        /// <summary>
        /// Release the connection turning of the kitchen sink on the way down.
        /// Not that this method is not private just to support
        /// override in outher places.
        /// </summary>
        protected internal virtual void ReleaseConnection(string message)
        {
            // This line dereferences the connection without a null check. The callers shown here
            // call it only when the connection is set.
            IDICOMAssociateDescriptor dcDescriptor = connection.AssociateDescriptor;
														   
            // this check below is to fix the warning while executing  
            // the item 1.41.1 of tool test suite.
            if (dcDescriptor == null)
            {
                if (LogEvent.dicomConnection.isOn)
                {
                    Log.LogInfo(LogEvent.dicomConnection,
                                formatClassName + "No associate descriptor passed to connection yet.");
                }
                return;
            }

            if (LogEvent.dicomConnection.isOn)
            {
                StringBuilder msg = new StringBuilder(formatClassName);
                msg.Append(" ");
                msg.Append(message);
                Log.LogInfo(LogEvent.dicomConnection, msg.ToString());
            }
            if (Associated)
            {
                try
                {
                    connection.Release();
                }
                catch (DICOMException e)
                {
                    if(LogEvent.dicomConnection.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomConnection,e.Message, e);
                    }
                }
                catch (System.IO.IOException e)
                {
                    if (LogEvent.dicomConnection.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomConnection, 
                            "IO Error while releasing the connection, Caught exception: " 
                            + e.GetType().FullName, e);
                    }
                }
                catch (System.Exception e)
                {
                    if (LogEvent.dicomConnection.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomConnection, 
                            "Error while releasing the connection, Caught exception: " 
                            + e.GetType().FullName, e);
                    }
                }
            }
            else
            {
                // When there is no live association, the release falls back to Abort, which also
                // clears the connection through Reset.
                Abort();
            }
            controller = null;
            if (LogEvent.dicomConnection.isOn)
            {
                StringBuilder msg = new StringBuilder(formatClassName);
                msg.Append(" connection released.");
                Log.LogInfo(LogEvent.dicomConnection, msg.ToString());

            }
        }


		/// <summary>
		/// Preformence server client association upp and down kitchen sink method.
		/// </summary>
		protected internal virtual bool Associated
		{
			get
			{
					if (connection != null)
					{
						IDICOMAssociateDescriptor dcDescriptor = connection.AssociateDescriptor;
						if (dcDescriptor == null || !dcDescriptor.IsAssociated)
						{
							return false;
						}
					return true;
					}
				return false;
			}
		}

		/// <summary>
		/// Preformence server client association upp and down kitchen sink method.
		/// </summary>
		protected internal virtual bool IdleState
		{
			get
			{
				if (connection != null)
				{
					IDICOMAssociateDescriptor dcDescriptor = connection.AssociateDescriptor;
					if (dcDescriptor == null || 
						dcDescriptor.GetAssociationState() != AssociationState.associated)
					{
						return false;
					}
					return true;
				}
				return false;
			}
		}
  
		/// <summary>
		/// Check that its Associate else connect.
		/// This method is last resort when
		/// Associate but not Associate.
		/// </summary>
		protected internal virtual bool VerifyAssociation()
		{
			// A reconnect is tried only when the connection is not associated. A null result from
			// ConnectToRepository counts as failure.
			if (!Associated && ConnectToRepository() == null) 
			{
				return false;
			}
			return true;
		}

        #endregion
        #region IBrokerContext Members
        /// <summary>
        /// Set and Get the BrokerContext for this object.
        /// </summary>
        public virtual string BrokerContext
        {
            get
            {
                return brokerContext;
            }

            set
            {
                brokerContext = value;
                contextBroker = Broker.GetBroker(brokerContext);
            }
        }
        #endregion
        #region IGetAcceptedAssociation implementation

        #region IGetAcceptedAssociation Members

        /// <summary>
        /// Get the association information.
        /// This function should be called when establishing an association
        /// and it will, then, fetch the information that has been negotiated.
        /// </summary>
        public virtual IDataObject AcceptedAssociation
        {
            get
            {
                IDICOMAssociateDescriptor dcDescriptor = connection.AssociateDescriptor;
				
                // Get the accepted presentation contexts.
                IPresentationContext[] pcArray = dcDescriptor.AllPresentationContexts;
                ArrayList scpArray = new ArrayList (pcArray.Length);
                ArrayList scuArray = new ArrayList (pcArray.Length);
                for (int i = 0; i < pcArray.Length; i++)
                {
                    IPresentationContext ipc = pcArray[i];
                    if (ipc.IsAccepted)
                    {
                        // Both lists grow together, so index i in each list refers to the same
                        // accepted context. CreateSingleSOPTxPairs depends on this pairing.
                        scpArray.Add (ipc.AbstractSyntax);
                        scuArray.Add (ipc.AcceptedTransferSyntax);
                    }
                }
                // Get address and port part from TCPIPaddress.
                string[] tmpPeerAETitle = new string [] { dcDescriptor.PeerAETitle };
                string[] tmpPeerHostName = new string [] { dcDescriptor.PeerHostName };
                string urlStr = dcDescriptor.TCPIPAddressURL;

                string[] tmpIpAddress = new string[] {""};
                uint[] tmpPortNumber = new uint[] { 0 };
                int index = urlStr.LastIndexOf ('#');
                if (index > 0)
                {
                    tmpIpAddress[0] = urlStr.Substring (0, index);
                    string portStr = (new StringBuilder(urlStr.Substring (index + 1, urlStr.Length - (index + 1)))).ToString();
                    try
                    {
                        tmpPortNumber[0] = UInt32.Parse (portStr, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException ex)
                    {
                        // Only FormatException is wrapped here. An overflowing port string throws
                        // OverflowException, which is not caught.
                        throw new FailException ("Illegal port number string: " + ex.GetType().FullName, ex);
                    }
                }
                else
                {
                    tmpIpAddress[0] = urlStr;
                }
                
                uint[] tmpPduLength = new uint[] { (uint)dcDescriptor.PeerMaxDataPDULength };
                uint[] tmpArtimValue = new uint[] { (uint)dcDescriptor.ARTIMValue };

                IDataObject returnValueConfigurationData = ComposeConfigDataObject (
                    scuArray, // Accepted transfer syntaxes
                    scpArray, // Accepted sop classes
                    tmpPeerAETitle, // The aetitle of the peer node.
                    tmpPeerHostName, // The hostname of the peer
                    tmpIpAddress, // The ip address to communicate with
                    tmpPortNumber, // The port number to communicate over
                    tmpPduLength, // The PDU Length to request
                    tmpArtimValue ); // The ARTIM value to request

                return returnValueConfigurationData;
            }
        }
        
        /// <summary>
        /// Get the not accepted transfer syntaxes.
        /// The IList consists of string objects.
        /// This function should be called when establishing an association
        /// that was rejected. It returns the dataobject specifying the
        /// Pres Cons and sop classes that were rejected.
        /// </summary>
        public virtual IList ProposedSOPs
        {
            get
            {
                throw new FailException("Not Implemented");
            }
        }
		#endregion //IGetAcceptedAssociation implementation
		#endregion

		#region Property and common method for Import/Export Procedure

		public virtual void SetACPImportContext(IDataRepository targetDataRepository, 
			IDataRepositoryConnection targetDataRepositoryConnection, IDataObject targetConfigData)
		{
			SetLazyBulk(true);
            if (connection is IImportContext)
            {
                ((IImportContext)connection).ImportContext = true;
            }
		}
		
		public virtual void SetACPExportContext(IDataRepository sourceDataRepository, 
			IDataRepositoryConnection sourceDataRepositoryConnection, IDataObject sourceConfigData)
		{
			SetLazyBulk(false);
		}


		#region IDataRepositoryConnection Members

		public virtual bool TransferInProgress
		{
			set
			{
				// does nothing.
			}
		}

		#endregion

	
		/// <summary>
		/// Common fucntion for Import and Export procedure.
		/// Set the bulkdata type based on the input.
		/// </summary>
		/// <param name="lazyBulkDataEnabled"> flag which decides the bulkdata type</param>
		private void SetLazyBulk(bool lazyBulkDataEnabled)
		{	
			// Import operation ( Yes, this is used both for Import and Export.)
			if(connection != null)
			{
				// Get the bulkdata type(lazy/deffered) from the usage context of the
				// local repository descriptor.
				IDataObject localRepositoryDescriptor = (IDataObject) 
					ConfigUtil.GetConfigAttributeValue(ConfigurationData, localRepositoryDescriptorTag, false);
				string usageContext = ConfigUtil.GetConfigStringValue(localRepositoryDescriptor,usageContextTag,false);	
			   if(usageContext !=null)
			   {
				   // When a usage context is configured, it overrides the caller's flag. Only
				   // "TRUE", compared case-insensitively, enables lazy bulk data.
				   lazyBulkDataEnabled =(string.Compare(usageContext,"TRUE",true,CultureInfo.InvariantCulture)==0);

			   }

				connection.LazyBulkData = lazyBulkDataEnabled;			
			}
		}

		#endregion

		#region IGetVolumeLabel Members
		/// <summary>
		/// Get the Volume Label of this repository. May be null.
		/// The Volume Label has a meaning e.g. in DICOM.
		/// </summary>
		public virtual string VolumeLabel
		{
			get
			{
				if (connection is IGetVolumeLabel)
				{
					return ((IGetVolumeLabel)connection).VolumeLabel;
				}
				return "<unknown>";
			}
		}
		#endregion
		
		#region ISetProgressListener Members
		
		/// <summary>
		/// Get and Set the current IProgressListener. Setting this to non null
		/// will enable normalized progress messages.
		/// </summary>
		public virtual IProgressListener ProgressListener
		{
			set
			{
				progressListener = value;
				if (connection is ISetProgressListener)
				{
					((ISetProgressListener)connection).ProgressListener = value;
				}
			}
		}
		#endregion

		#region IRequestRoleReversal Members
		
		/// <summary>
        /// This methods allow SCU/SCP role reversal for an association from a 
        /// DICOM SCU application.
        /// Called before the association is ready to be established.
        /// Allow SCP SCU role reversal.
		/// </summary>
		/// <param name="affectedSOPClassUID"> if non!=null 
		///the value is used for all SOP classes that has SCP role</param>
		public void RequestScuScpRoleReversal(string affectedSOPClassUID)
			{
				// The UID is kept for this connection until it calls Reset.
				roleReversalSOPClassUID = affectedSOPClassUID;
			}

		#endregion

		#region IEventReport Members
		/// <summary>
		/// Send an EventReport request. 
		/// </summary>
		/// <param name="affectedSOPClassUID">the affected SOP class UID 
		/// if transfer status field has value state-report (0003).
		/// In all other cases is this parameter not used.
		/// </param>
		/// <param name="affectedSOPInstanceUID">the affected SOP instance UID 
		/// if transfer status field has value state-report (0003).
		/// In all other cases is this parameter not used.</param>
		/// <param name="eventTypeID">event type id as value between 1 and 65535</param>
		/// <param name="eventInformation">the event information</param>
		public virtual void SendEventReportRequest(string affectedSOPClassUID, 
			string affectedSOPInstanceUID, int eventTypeID, IDataObject eventInformation)
		{
			if (LogEvent.dicomRequest.isOn)
			{
				Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMNEventReportSCP");
			}

			//
			// Check that the current controller is the N-EVENT REPORT type.
			if (controller == null || !(controller is DICOMNEventReportSCP))
			{
				controller = InitializeNEventReportSCP();
			}
			
			((IEventReport)controller).SendEventReportRequest( 
				affectedSOPClassUID, affectedSOPInstanceUID, eventTypeID, eventInformation);

		}
		#endregion

		#region Inner methods
		/// <summary>
		/// Create the basics for the associate descriptor.
		/// </summary>
		/// <param name="configData"> The configuration data.</param>
		/// <returns>The associate descriptor.</returns>
		protected internal static IDICOMAssociateDescriptor CreateBasicAssociateDescriptor 
			(IDataObject configData) 
		{
			IDICOMAssociateDescriptor dcDescriptor 
				= (IDICOMAssociateDescriptor)Broker.GetBroker(
				"DICOM").CreateInstance(
				"IDICOMAssociateDescriptor");

			// The ARTIM value.
			uint tmpArtimValue = 0;
			IUInt32 configUint32 = (IUInt32)ConfigUtil.GetConfigAttributeValue (
				configData, artimValueTag, false);
			if (configUint32 != null) 
			{
				tmpArtimValue = configUint32.Value;
			}
			dcDescriptor.ARTIMValue = (int)tmpArtimValue;

			// reply time out
			uint tmpReplyTimeout = 0;
			configUint32 = (IUInt32)ConfigUtil.GetConfigAttributeValue (
				configData, replyTimeoutTag, false);
			if (configUint32 != null) 
			{
				tmpReplyTimeout = configUint32.Value;
			}
			dcDescriptor.ReplyTimeout = (int)tmpReplyTimeout;
			
			 


			// time out for this association waiting for the initiator
			int timeout = 0;
			IInt32 configInt32 = (IInt32)ConfigUtil.GetConfigAttributeValue (
				configData, associationTimeoutSCUTag, false);
			if (configInt32 != null) 
			{
				timeout = configInt32.Value;
				// The value -1 passes through unchanged. Anything below -1 is logged and replaced
				// by 0.
				if (timeout < -1) 
				{
					String msg = 
						"Illegal value for ASSOCIATION_TIMEOUT SCU: " + timeout + 
						". Setting to default value 0";
					if(LogEvent.dicomConnection.isOn)
					{
						Log.LogInfo(LogEvent.dicomConnection, msg);
					}
					timeout = 0;
				}
			}
			dcDescriptor.AssociationTimeoutSCU = timeout;

			// time out for this association waiting for the acceptor
			timeout = 0;
			configInt32 = (IInt32)ConfigUtil.GetConfigAttributeValue (
				configData, associationTimeoutSCPTag, false);
			if (configInt32 != null) 
			{
				timeout = configInt32.Value;
				// The same rule applies as for the SCU timeout: -1 is allowed, and values below it
				// become 0.
				if (timeout < -1) 
				{
					String msg = 
						"Illegal value for ASSOCIATION_TIMEOUT SCP: " + timeout + 
						". Setting to default value 0";
					if(LogEvent.dicomConnection.isOn)
					{
						Log.LogInfo(LogEvent.dicomConnection, msg);
					}
					timeout = 0;
				}
			}			
			dcDescriptor.AssociationTimeoutSCP = timeout;

			string appContext = 
				ConfigUtil.GetStringValueInParent (
				configData, "System", 
				applicationContextNameTag, false);
			if (appContext == null)
			{
				// Use default DICOM application context name
				appContext = "1.2.840.10008.3.1.1.1";
			}
			dcDescriptor.ApplicationContextName = appContext;

			string classUID = 
				ConfigUtil.GetStringValueInParent (
				configData, "System", 
				implementationClassUIDTag, false);
			if (classUID == null)
			{
				// Use default implementation class UID
				classUID = "1.3.46.670589.5.2.10";
			}
			dcDescriptor.ImplementationClassUID = classUID;

			string versName = 
				ConfigUtil.GetStringValueInParent (
				configData, "System", 
				implementationVersionTag, false);
			if (versName == null)
			{
				// Use default implementation version name
				versName = "EV/MIP 1.0";
			}
			dcDescriptor.ImplementationVersionName = versName;
			
			
			// Only one asynchronous operation is allowed in each direction.
			dcDescriptor.MaxOperationsInvoked = 1;
			dcDescriptor.MaxOperationsPerformed = 1;

			//-------------------------
			IUInt32 maxDataPDULength = (IUInt32)ConfigUtil.GetConfigAttributeValue(
				configData, pduLengthTag, false);
			uint maximum = 0;
			if (maxDataPDULength != null)
			{
				maximum = maxDataPDULength.Value;
			}
			dcDescriptor.MaxDataPDULength = (int)maximum;
			//-------------------------
			string localHostName = ConfigUtil.GetConfigStringValue (configData,
				localHostnameTag, false);
			string peerHostname = ConfigUtil.GetConfigStringValue (configData,
				peerHostnameTag, false);

			// When no local host name is configured, the peer host name is used in the TCP/IP
			// address.
			if (localHostName == null)
			{
				localHostName = peerHostname;
			}


			IUInt32 port = (IUInt32)ConfigUtil.GetConfigAttributeValue (configData,
				portNumberTag, true);
			// The port is read with the required flag set to true. The value is used without a
			// null check.
			uint portVal = port.Value;
			// The address URL uses '#' to separate host and port, for example "host#104".
			// AcceptedAssociation splits the URL at the last '#'.
			dcDescriptor.TCPIPAddressURL = localHostName + '#' + portVal;

			dcDescriptor.PeerHostName = peerHostname;		
			
			string calledAE =  ConfigUtil.GetConfigStringValue (configData,
				calledAETitleTag, true); 
			dcDescriptor.CalledAETitle = calledAE;

			// The calling AE title is looked up under the same tag as the called one, but through
			// the local definition rather than this configuration.
			string callingAE = ConfigUtil.GetStringValueFromLocalDefinition(configData ,
				calledAETitleTag,true);
			dcDescriptor.CallingAETitle = callingAE;
			
			
			//---------------------------------
			// Accept illegal DICOM
			bool acceptIllegalSCUSCPRoles = SystemConstants.AllowIllegalDICOM;

			string settingValue =  ConfigUtil.GetConfigStringValue (configData,
				enableIllegalDICOMTag, false);
			if (settingValue != null) 
			{
				// Any value other than "TRUE", compared case-insensitively, turns illegal role
				// acceptance off. When the setting is absent, the system default is kept.
				if (!settingValue.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE")) 
				{
					acceptIllegalSCUSCPRoles = false;
				}
			}
			dcDescriptor.AcceptIllegalSCUSCPRoles = acceptIllegalSCUSCPRoles;
			//---------------------------------
			// Log all illegal DICOM
			bool logAllIllegalDICOM = true;

			settingValue =  ConfigUtil.GetConfigStringValue (configData,
				enableIllegalDICOMLoggingTag, false);
			if (settingValue != null) 
			{
				// Only "FALSE" turns logging off. Any other value, or a missing one, leaves
				// logging on.
				if (settingValue.ToUpper(CultureInfo.InvariantCulture).Equals("FALSE")) 
				{
					logAllIllegalDICOM = false;
				}
			}
			dcDescriptor.LogAllIllegalDICOM = logAllIllegalDICOM;

			//---------------------------------
			// It may be secured
			string tlscert;
			bool tlsEncr;
			bool tlsAuth;
			// TLS fields are set only when secure information is present. Otherwise the descriptor
			// keeps its defaults.
			if (ConfigUtil.GetTLSSecureInfo (configData,
				out tlscert, out tlsEncr, out tlsAuth))
			{
				dcDescriptor.TLSSecure = true;
				dcDescriptor.TLSCertificate = tlscert;
				dcDescriptor.TLSEncryption = tlsEncr;
				dcDescriptor.TLSAuthentication = tlsAuth;

			}

			return dcDescriptor;
		}


		/// <summary>
		/// Create the associate descriptor.
		/// </summary>
		/// <returns>AssociateDescriptor.</returns>
		protected internal virtual IDICOMAssociateDescriptor CreateAssociateDescriptor() 
		{
			IDICOMAssociateDescriptor dcDescriptor = null;
			try 
			{
				dcDescriptor = CreateBasicAssociateDescriptor(
					configurationData);
			}
			catch (FailException ex) 
			{
                // LogAETitles always throws. A failure while building the basic descriptor
                // therefore never reaches the code below with a null descriptor.
                LogAETitles(ex.Message);
			}
			//---------------------------------,
			// The pairs
			IDataObjectArray sopTxPairs = (IDataObjectArray)
				ConfigUtil.GetConfigAttributeValue (configurationData,
					presentationContextSCUTag, false);
			if (sopTxPairs == null || sopTxPairs.NrOfElements == 0)
			{
                // LogAETitles throws here too. An empty or missing presentation context list stops
                // the descriptor from being built at all.
                LogAETitles(" have NO commonly supported sop class/tx.");
			}
			//---------------------------------,
			// Single transfer syntax
			bool sts = false;
			IString tmpStr = (IString)ConfigUtil.GetConfigAttributeValue(
				configurationData, prefSingleTxTag , false);

			// The match ignores case and uses the current culture. Any value other than "true"
			// keeps multiple transfer syntaxes per context.
			if( tmpStr != null && string.Compare(tmpStr.Value,"true",true)==0)
				sts = true;
			//---------------------------------,
			// If the presentation context is not overriden.
			if (presentationContextArray == null) 
			{
				if (sts) 
				{
					presentationContextArray = CreatePresentationContextsWithSingleTransferSyntax(
						sopTxPairs);
				}
				else 
				{
					presentationContextArray = CreatePresentationContexts(
						sopTxPairs, brokerContext, associationContext, roleReversalSOPClassUID);
				}
			}
			dcDescriptor.PresentationContexts = presentationContextArray;
			// The override array is consumed once. It is cleared so that the next descriptor is
			// built from configuration again, unless it is set anew.
			presentationContextArray = null;
			return dcDescriptor;
		}


		/// <summary>
		/// Create an array of presentation context.
		/// The id's will be the first odd numbers starting with 1.
		/// Called from DICOMNetworkClientConnection and DICOMNetworkServerConnection
		/// </summary>
		/// <param name="sopTxPairs">The sop-tx pairs.</param>
		/// <returns>The presentations contexts..</returns>
		protected internal static IPresentationContext[]CreatePresentationContexts(IDataObjectArray sopTxPairs,
			string brokerContext, string associationContext, string roleReversalSOPClassUID = null) 
		{

			int nrOfPairs = sopTxPairs.NrOfElements;
			// count the nr of syntaxes. 
			int totalSyntaxes = 0;
			for(int i = 0; i < nrOfPairs; i++) 
			{
				IDataObject onePair = sopTxPairs.get_Element(i);
				string[] sops = DAIUtil.GetStringArrayValue(onePair, 
					abstractSyntaxListTag);
				totalSyntaxes += sops.Length;
			}
			// The first pass counts SOP classes before they are filtered, so this array gives an
			// upper bound on the number of contexts.
			IPresentationContext[] pcArray = new IPresentationContext[totalSyntaxes];
			int idValue = 1;
			


			int counter = 0;
			for(int i = 0; i < nrOfPairs; i++) 
			{
				IDataObject onePair = sopTxPairs.get_Element(i);
				string[] sops = DAIUtil.GetStringArrayValue(onePair, 
					abstractSyntaxListTag);
				string[] syntaxes = DAIUtil.GetStringArrayValue(onePair, 
					transferSyntaxListTag);

				// FILTER outbound sops since sops only needed for certain context like PR_EXPORT. Making sure that certain SCU (SCU_IF_IN_AND_OUT ) does not startup unwanted SOPs.. 
				sops = FilterSops( sops, associationContext );

				for ( int x=0; x<sops.Length; x++ ) 
				{
					IPresentationContext pc = (IPresentationContext)Broker.GetBroker(
						brokerContext).CreateInstance("IPresentationContext");
					
					// Only these contexts are built with explicit role negotiation, through the
					// five-argument Init with flags true and false. Every other SOP class gets the
					// plain three-argument Init.
					if( (roleReversalSOPClassUID != null && sops[x].Equals(roleReversalSOPClassUID))
					    || (sops[x].Equals(DICOMNetworkSCURoleReversalSopClassUID)) )
					{
						pc.Init (sops[x], syntaxes, idValue, true, false);
					}
					else
					{
						pc.Init (sops[x], syntaxes, idValue);
					}


					pcArray[counter++] = pc;
					// Presentation context IDs are odd numbers from 1 to 255, which allows at most
					// 128 contexts. With 128 contexts the last ID is 255, and the next increment
					// to 257 throws.
					idValue += 2;
					// This check runs after the context has already been stored. So the exception
					// fires when a 129th slot would be needed, not after the 128th one.
					if (idValue > 255) 
					{
						throw new FailException("Maximum number of presentation "+
							"contexts (128) reached.");
					}
				}
			}
			
			// After FilterSops, fewer contexts may exist than were counted in the first pass. The
			// array is therefore trimmed to the number actually built.
			IPresentationContext[] retVal = new IPresentationContext[counter];
			System.Array.Copy(pcArray, retVal, counter);
			return retVal;	
		}

		private static string[] FilterSops( string[] sops, string assocContext )
		{
			List<string> filteredSops = new List<string>( sops.Length );

			foreach( string s in sops )
			{
				if( AssociationContexts.IsSOPConfiguredForContext( s, assocContext ) )
				{
					filteredSops.Add( s );
				}
			}

			return filteredSops.ToArray();
		}

		/// <summary>
		/// Create an array of presentation context.
		/// The difference is that this assoc only has one ts per pre con.
		/// The default is use the preferred presentation context for the sop class 
		/// for a pres con, but this override it.
		/// Called from DICOMNetworkClientConnection and DICOMNetworkServerConnection
		/// </summary>
		/// <param name="sopTxPairs">The sop-tx pairs.</param>
		/// <returns>The presentations contexts.</returns>
		private IPresentationContext[]
			CreatePresentationContextsWithSingleTransferSyntax(IDataObjectArray sopTxPairs) 
		{

			int nrOfPairs = sopTxPairs.NrOfElements;
			// count the nr of syntaxes. 
			int totalSyntaxes = 0;
			for(int i = 0; i < nrOfPairs; i++) 
			{
				IDataObject onePair = sopTxPairs.get_Element(i);
				string[] sops = DAIUtil.GetStringArrayValue(onePair, 
					abstractSyntaxListTag);
				string[] txs = DAIUtil.GetStringArrayValue(onePair, 
					transferSyntaxListTag);
				// Each SOP class and transfer syntax combination gets its own context. For
				// example, 3 SOPs with 2 syntaxes gives 6 contexts, which uses IDs 1, 3, 5, 7, 9
				// and 11.
				totalSyntaxes += sops.Length * txs.Length;
			}
			IPresentationContext[] pcArray = new IPresentationContext[totalSyntaxes];
			int idValue = 1;

			int counter = 0;
			for(int i = 0; i < nrOfPairs; i++) 
			{
				IDataObject onePair = sopTxPairs.get_Element(i);
				string[] sops = DAIUtil.GetStringArrayValue(
					onePair, abstractSyntaxListTag);

				// FILTER OUTBOUND SOP to make find out the right context SCU. 
				sops = FilterSops( sops, associationContext );

				string[] syntaxes = DAIUtil.GetStringArrayValue(
					onePair, transferSyntaxListTag);

				for (int x=0 ; x < sops.Length ; x++ ) 
				{
					for (int y=0 ; y < syntaxes.Length ; y++ ) 
					{
						IPresentationContext pc = 
							(IPresentationContext)Broker.GetBroker(
							brokerContext).CreateInstance("IPresentationContext");
						string[] tx = new string[] { syntaxes[y] };
						pc.Init (sops[x], tx, idValue);

						pcArray[counter++] = pc;
						idValue += 2;
						if (idValue > 255) 
						{
							throw new FailException("Maximum number of presentation "+
								"contexts (128) reached.");
						}
					}
				}
			}
			
			IPresentationContext[] retVal = new IPresentationContext[counter];
			System.Array.Copy(pcArray, retVal, counter);
			return retVal;
		}


		protected internal virtual void HandleScuScpRoleReversal( 
				IDICOMAssociateDescriptor originalAssociateDescriptor, 
				IDICOMAssociateDescriptor replyAssociateDescriptor,
				IDataObject localRepositoryConfig, IDataObject remoteRepositoryConfig)
		{
			// Will be 0 in case of a pure connect-only SCU.
			int countPresentations; 

			IPresentationContext[] originalPresContexts 
				= originalAssociateDescriptor.PresentationContexts;
			
			//--- First pick the syntaxes that are SCP faked
			ArrayList sopsOfImportInterest = new ArrayList ();
			for (int i = 0; i < originalPresContexts.Length; i++)
			{
				IPresentationContext pres = originalPresContexts[i];

				// check for role reversal pres con
				if( pres.ExplicitRequestSCPSCURoles &&
				    pres.HasSCPRole )
				{
					string sopUID = pres.AbstractSyntax;
					if(!sopsOfImportInterest.Contains(sopUID))
					{
						sopsOfImportInterest.Add(sopUID);
					}
				}
			}
			if(sopsOfImportInterest.Count == 0)
			{
				return; // No sops of interest.
			}

			if(LogEvent.dicomConnection.isOn)
			{
				Log.LogInfo(LogEvent.dicomConnection, 
					"Prepare handling Scu/Scp role reversal");
			}
			//---------------------------------
			// Now find the corresponding "pres-con" in the accept descriptor
			// and make a presentation context for our import descriptor
			// The pairs
			IDataObject composedConfigObject = null;
			try 
			{
				composedConfigObject = 
					composeConfigSettings.ComposeDICOMNetworkSCURepositories(
					localRepositoryConfig, remoteRepositoryConfig, 
					DICOMSOPConstants.dicomACPDefaultNetworkSCUSOPs);
			}
			catch (Exception e) 
			{
				// A failure to compose the SCU repositories gives up on role reversal quietly. The
				// association is not failed.
				if(LogEvent.dicomConnection.isOn)
				{
					Log.LogInfo(LogEvent.dicomConnection, "Role reversal support failed due to: " + e.ToString());
				}
				Log.LogStackTrace(LogEvent.dicomConnection, e);
				return;
			}

			// Check the slave repository if any.
			IDataObjectArray localRepositoryOnlySOPClassTxObjectArray = (IDataObjectArray)
				ConfigUtil.GetConfigAttributeValue (composedConfigObject,
					presentationContextSCUTag, false);
			if (localRepositoryOnlySOPClassTxObjectArray == null 
				|| localRepositoryOnlySOPClassTxObjectArray.NrOfElements == 0)
			{
				return;
			}

			IPresentationContext[] presContextArray = replyAssociateDescriptor.PresentationContexts;

			countPresentations = (presContextArray != null) ? presContextArray.Length: 0;

			int presentationID;

			if (countPresentations >0)
			{
				// New presentation context IDs continue after the last reply context: a last ID of
				// 7 gives 9. This relies on the reply contexts being ordered by ID, and on IDs
				// staying odd.
				presentationID = presContextArray[countPresentations - 1].PresentationCxtId + 2;
			}
			else
			{
				presentationID = 1;
			}

			//---------------------------------            

			Hashtable localSOPTRbyUID
				= new Hashtable (sopsOfImportInterest.Count);

			int countLocalSOPClassUIDs = 0;
			for (int sopIdx = 0; sopIdx < sopsOfImportInterest.Count; sopIdx++)
			{
				string sopUID = (string)sopsOfImportInterest[sopIdx];  
				for (int j = 0; 
					j < localRepositoryOnlySOPClassTxObjectArray.NrOfElements; 
					j++) 
				{
					IDataObject onePair =
						localRepositoryOnlySOPClassTxObjectArray.get_Element(j);
					string[] sops = DAIUtil.GetStringArrayValue(onePair, 
						abstractSyntaxListTag);
					string[] transferSyntaxes = DAIUtil.GetStringArrayValue(onePair, 
						transferSyntaxListTag);

					for ( int k=0; k<sops.Length; k++ ) 
					{
						if (sops[k].Equals(sopUID))
						{	
							// This SOP class exists in our Local repository !
							// Create a presentation context and try to insert it into 
							// the repository descriptor.                                     
							IPresentationContext localPresCon = 
								(IPresentationContext)Broker.GetBroker(
								brokerContext).CreateInstance("IPresentationContext");
							localPresCon.Init (sops[k], transferSyntaxes, presentationID, 
								true, false);
							// When a SOP class matches in several pairs, the later pair overwrites
							// the earlier context in the table while the count still increases.
							// For this reason the count can exceed the table size.
							localSOPTRbyUID[sopUID] = localPresCon;
							countLocalSOPClassUIDs++;
							// Each added context takes the next odd ID. This check catches an ID
							// above 255.
							if (presentationID > 255) 
							{
								throw new FailException("Maximum number of presentation "+
									"contexts (128) reached.");
							}
							presentationID += 2;

						} // end if
					} // end for k
				} // end for j

			} // end for sopIdx
			
			if (countLocalSOPClassUIDs == 0)
			{
				return;
			}
			else
			{
				if (LogEvent.dicomConnection.isOn)
				{
					Log.LogInfo(LogEvent.dicomConnection, 
						"Scu/Scp role reversal gives " + countLocalSOPClassUIDs + " extra SOPs/PresCon");
				}
			}
				
			IPresentationContext[] orderedPresContextArray=null;
			ArrayList sopTrio = new ArrayList (countPresentations);
			for (int i = 0; i < countPresentations; i++)
			{
				IPresentationContext presCon = presContextArray[i];
				IPresentationContext check = (IPresentationContext)
					localSOPTRbyUID[presCon.AbstractSyntax];

				if (check == null)
				{
					sopTrio.Add (presCon);
				}
				else
				{
					// Found the pres-con
							
					// Preserve the ID from the received presentation context
					IPresentationContext replyPresCon
						= (IPresentationContext)Broker.GetBroker(
						brokerContext).CreateInstance("IPresentationContext");

					// The reply context keeps its received ID and SCU role, takes the local
					// transfer syntaxes, and forces the SCP role.
					replyPresCon.Init (
						check.AbstractSyntax, 
						check.TransferSyntaxes, 
						presCon.PresentationCxtId, true, 
						presCon.HasSCURole);

					sopTrio.Add (replyPresCon);
					// Remove the original from the list
					localSOPTRbyUID.Remove (presCon.AbstractSyntax);
				}
			}

			// Check for remaining eligible SOPs that were not fenced by a preceeding pres con (role negotiation item)
			if (localSOPTRbyUID.Count > 0)
			{
				// Hashtable enumeration order is unspecified, so appended contexts have no defined
				// order.
				IEnumerator iEnum = localSOPTRbyUID.Values.GetEnumerator ();

				while (iEnum.MoveNext())
				{
					sopTrio.Add ((IPresentationContext)iEnum.Current);                    
				}
				
			}

			// Copy the list
			orderedPresContextArray = new IPresentationContext[sopTrio.Count];
			sopTrio.CopyTo (orderedPresContextArray);

			replyAssociateDescriptor.PresentationContexts 
				= orderedPresContextArray;
		}



		#endregion
		#region IDICOMGetAssociatedAndRejectedSOPs Members

		/// <summary>
		/// Get the associated sop classes.
		/// When Read as an order list(index from 0 and up) contains
		/// the associated sop classes, a string in the list.
		/// </summary>
		public virtual IList AssociatedSOPs
		{
			get
			{
				IDICOMAssociateDescriptor dcDescriptor = connection.AssociateDescriptor;

				// Get the accepted presentation contexs and extract unique sop classes.
				IPresentationContext[] pcArray = dcDescriptor.PresentationContexts;
				IList rejected = new List<string>(); // to careful not uniqueness of element

				for(int i = 0; i < pcArray.Length; i++) 
				{
					IPresentationContext ipc = pcArray[i];
					// AssociatedSOPs reads PresentationContexts, while RejectedSOPs reads
					// AllPresentationContexts. Each SOP class appears at most once, in the order
					// of first occurrence.
					if (ipc.IsAccepted) 
					{
                            if (!rejected.Contains (ipc.AbstractSyntax))
                            {
                                rejected.Add (ipc.AbstractSyntax);
                            }
					}

				}
				return rejected;
			}
		}

		/// <summary>
		/// Get the rejected sop classes.
		/// When Read as an order list(index from 0 and up) contains
		/// the rejected sop classes, a string in the list.
		/// </summary>
		public virtual IList RejectedSOPs 
		{
			get
			{
				IDICOMAssociateDescriptor dcDescriptor = connection.AssociateDescriptor;

				// Get the rejected presentation contexs and extract unique sop classes.
				IPresentationContext[] pcArray = dcDescriptor.AllPresentationContexts;
				IList rejected = new List<string>(); // to careful not uniqueness of element

				for(int i = 0; i < pcArray.Length; i++) 
				{
					IPresentationContext ipc = pcArray[i];
					if (!ipc.IsAccepted) 
					{
						// check for existance before adding to the rejected list.
						if(!rejected.Contains(ipc.AbstractSyntax))
						{
							rejected.Add(ipc.AbstractSyntax);
						}
					}
				}
				return rejected;
			}
		}
		#endregion

		/// <summary>
		/// Reset the state variables
		/// </summary>
		protected internal virtual void Reset()
		{
			connection = null;
			// Clears only this connection's role reversal request.
			roleReversalSOPClassUID = null;
		}

		/// <summary>
		/// Log the info about AETitles...
		/// </summary>
		protected internal virtual void LogAETitles(string msg)
		{
			StringBuilder sb = new StringBuilder(formatClassName);
			if(connection != null)
			{
				IDICOMAssociateDescriptor descr = connection.AssociateDescriptor;
				if(descr != null)
				{
					string calledAETitle = descr.CalledAETitle;
					string callingAETitle = descr.CallingAETitle;
					sb.Append(callingAETitle);
					sb.Append(" and ");
					sb.Append(calledAETitle);
					sb.Append(" ");
				}
			}
			sb.Append(msg);
			string msgLog = sb.ToString();
			Log.LogWarning(LogEvent.dicomConnection, msgLog);
			FailException e = new FailException(msgLog);
			// Every call ends in this FailException, carrying error code 6 and sub-code 4114.
			// Callers should treat this method as never returning normally.
			e.ErrorCode = 6;
			e.SubErrorCode = 4114;
			throw e;
		}

		/// <summary>
		/// Make the multiframe structure defined in DICOMNetworkWS
		/// </summary>
		/// <param name="acceptedSCPSyntaxes"></param>
		/// <param name="acceptedSCPSOPClasses"></param>
		/// <param name="peerAETitle"></param>
		/// <param name="peerHostName"></param>
		/// <param name="ipAddress"></param>
		/// <param name="portNumber"></param>
		/// <param name="pduLength"></param>
		/// <param name="artimValue"></param>
		/// <returns></returns>
		private IDataObject ComposeConfigDataObject(ArrayList acceptedSCPSyntaxes, 
			ArrayList acceptedSCPSOPClasses,  string[] peerAETitle, string[] peerHostName,
			string[] ipAddress, uint[] portNumber, uint[] pduLength, uint[] artimValue) 
		{
			IGetDataDictionary newDictionaryFactory=(IGetDataDictionary)
				Broker.GetBroker("CONFIG").
				CreateInstance("IGetDataDictionary");

			IDataDictionary dictionary = newDictionaryFactory.Dictionary;

			IDataObject retVal =
				(IDataObject)Broker.GetBroker("DEFAULT").
				CreateInstance("IDataObject");
			((IPkgDataObject)retVal).Init ("DICOMNetworkRepository", dictionary);
			((IDataObjectAttributeModify)retVal).SetAttributeValue(
				acceptedPresentationContextsTag, 20, -1,
				CreateSingleSOPTxPairs(acceptedSCPSOPClasses, acceptedSCPSyntaxes, dictionary)
			);
			((IDataObjectWriteAccess)retVal).SetString(
				calledAETitleTag, 15, 19, peerAETitle);
			((IDataObjectWriteAccess)retVal).SetString(
				peerHostnameTag, 15, 19, peerHostName);
			((IDataObjectWriteAccess)retVal).SetString(
				localHostnameTag, 15, 19, ipAddress);
			((IDataObjectWriteAccess)retVal).SetUInt32(
				portNumberTag, 7, 22, portNumber);
			((IDataObjectWriteAccess)retVal).SetUInt32(
				pduLengthTag, 7, 22, pduLength);
			((IDataObjectWriteAccess)retVal).SetUInt32(
				artimValueTag, 7, 22, artimValue);									  


			return retVal;
		}

		/// <summary>
		/// Compose a IDataObjectArray with one pres con per SOP
		/// </summary>
		/// <param name="sops">Sops</param>
		/// <param name="transferSyntaxes">Tx</param>
		/// <param name="dictionary">Dictionary</param>
		/// <returns>All composed into a DataObjectArray</returns>
		private IDataObjectArray CreateSingleSOPTxPairs(
			ArrayList sops, ArrayList transferSyntaxes,
			IDataDictionary dictionary) 
		{
			Broker brokerContext = Broker.GetBroker("CONFIG");
			int cnt = sops.Count;
			IDataObject[] pairs = new IDataObject[cnt];

			for (int i = 0; i < cnt; i++) 
			{
				// The SOP list and the syntax list are read by the same index. They must have
				// equal length and matching order.
				pairs[i] = CreateSingleSOPTxPair((string)sops[i], (string)transferSyntaxes[i],
					dictionary, brokerContext);
			}
			IDataObjectArray retVal = 
				DataItemsFactoryUtil.CreateIDataObjectArray(brokerContext);

			retVal.Init(cnt);
			if (cnt > 0)
			{
				// SetElementsRange takes an inclusive end index, so cnt elements means the range
				// from 0 to cnt - 1. An empty list skips the call.
				retVal.SetElementsRange(0, (cnt - 1), pairs);
			}
			return retVal;
		}

		/// <summary>
		/// Compose one single presentation context.
		/// </summary>
		/// <param name="sop">Abstract syntax</param>
		/// <param name="transferSyntax">Transfer syntax</param>
		/// <param name="dictionary">Dictionary</param>
		/// <param name="brokerContext">context</param>
		/// <returns></returns>
		private IDataObject CreateSingleSOPTxPair(string sop, string transferSyntax,
			IDataDictionary dictionary, Broker brokerContext) 
			{
				IDataObjectWriteAccess retVal = (IDataObjectWriteAccess)
					DataItemsFactoryUtil.CreateDataObject("ScpSopsTransferSyntaxesPair",
					dictionary, brokerContext);

				retVal.SetString(
					pairAbstractSyntaxTag, 16, -1,
					new string[] { sop });
				retVal.SetString(
					pairTransferSyntaxTag, 16, -1,
					new string[] { transferSyntax });
				return (IDataObject)retVal;
			}


		/// <summary>
		/// Initialize N-EVENT REPORT SCP
		/// </summary>
		/// <returns>N-EVENT REPORT SCP</returns>
		private IDICOMController InitializeNEventReportSCP()
		{
			if(!Associated)
			{
				return null;
			}

			DICOMNEventReportSCP controller = new DICOMNEventReportSCP();
			
			// Set connection
			controller.Connection = connection;

			// The dictionary factory must implement IDICOMGetDataDictionary, or this cast fails.
			controller.Dictionary = (((IDICOMGetDataDictionary)dictionaryFactory).DICOMDictionary);
			return controller;
		}

		#region ISessionID Members

		public virtual string SessionID
		{
			get
			{
				return this.sessionStoreID;
			}
			set
			{
				this.sessionStoreID = value;
				if (connection != null && connection is ISessionID)
				{
					((ISessionID)connection).SessionID = this.sessionStoreID;
				}
			}
		}

		#endregion
		#region IThrottleConnection Members

		public virtual void Throttle( ThrottleType theThrottleType, int theThrottleRateInKbps )
		{
			IThrottleConnection theThrottleObject = connection as IThrottleConnection;
			if( theThrottleObject != null )
			{
				theThrottleObject.Throttle( theThrottleType, theThrottleRateInKbps );
			}
		}

		public virtual void Unthrottle()
		{
			IThrottleConnection theThrottleObject = connection as IThrottleConnection;
			if( theThrottleObject != null )
			{
				theThrottleObject.Unthrottle();
			}
		}
		#endregion
	}
}
