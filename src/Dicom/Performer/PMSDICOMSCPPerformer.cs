/*
 * Starts and stops the configured DICOM connection accepters, and decides whether a calling IP
 * address is trusted. The constructor reads the DICOMSCPPerformers list from the configuration
 * layer and hands each entry to StartDaemon. StartDaemon checks the entry's performer ID, serviced
 * repository, port and local address before it creates a ConnectionAccepter. The constructor then
 * builds static trust lists from the local host and the configured remote repositories, which
 * IsIpAddressTrusted reads and extends through name lookups. StopDaemons runs from Shutdown, or
 * from the finalizer when auto-stop is on, and stops every accepter.
 */
using System;
using System.Text;
using System.Net;
using System.Collections;
using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Exceptions;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using Factory = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory;
using DAIUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil;
using NativeTLS = Zentevik.EvvaVex.Private.Base.Tls.NativeTLS;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using IConfigurationAccessLayer = Zentevik.EvvaVex.Private.Interfaces.Config.Setting.IConfigurationAccessLayer;
using IGetJobScheduler = Zentevik.EvvaVex.Private.Interfaces.Job.Performer.IGetJobScheduler;
using IJobContext = Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler.IJobContext;
using IJobScheduler = Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler.IJobScheduler;
using IComponentControl = Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl.IComponentControl;
using ComponentState = Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl.ComponentState;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	
	/// <summary> The class PMSDICOMSCPPerformer</summary>
	/// 
	public class PMSDICOMSCPPerformer : IGetJobScheduler, IJobContext, IComponentControl
	{		
		#region Constructors
		/// <summary> Constructor</summary>
		/// 
		public PMSDICOMSCPPerformer()
			: this(true, null)
		{
		}
		
		#endregion

        #region IJobContext
        public virtual IJobScheduler JobScheduler
        {
            get
            {
                // Returns whatever was last stored in the host object, so it is null until the
                // setter has run once.
                return this.jobScheduler.JobScheduler;
            }
            set
            {
                // A scheduler with MaxConcurrency 2 or lower is rejected before it is stored, so
                // the previous scheduler stays in place. For example, 2 throws and 3 is accepted.
                if (value.MaxConcurrency <= 2)
                {
                    throw new FailException("Scheduler MaxConcurrency should be greater than or equal to 3");
                }

                // Requested by a customer: at least 3 concurrent performers (WorkItems) in the scheduler.
                // This is so their "ping" verification will work.  We accept only those configurations on the DORLELIO.
                this.jobScheduler.JobScheduler = value;
            }
        }
        #endregion
		
		#region Private Constants
		/// <summary>
		/// The loopback name and address always seed the trust lists built in the constructor. The
		/// name is upper-cased there to match the upper-cased host names it is compared with.
		/// </summary>
		private const string localhost = "localhost";
		private const string localhostIp = "127.0.0.1";

		private const string logStartReadConfig = "Start reading config.";
		private const string logEndReadConfig = "End reading config.";

		private const string logStartDaemons = "Starting ImportDaemons.";
		private const string logStopDaemons = "Stopping all ImportDaemons";
		
		private const string logStartDaemon = "Starting ImportDaemon ";
		private const string logNoDaemons = "No ImportDaemons configured.";
		private const string logSuccessfulStartedDaemon = "Successfully started ImportDaemon ";
		
		#endregion
		
		#region Private Attributes (Members)
		
		private IConfigurationAccessLayer configAccessLayer;
		/// <summary>
		/// Holds a ConnectionAccepter for each daemon that started. It stays null if configuration
		/// returns no daemon list, and StopDaemons sets it back to null.
		/// </summary>
		private ArrayList connectionAcceptors;
		private JobSchedulerHost jobScheduler; 
		/// <summary>
		/// Overwritten by each StartDaemon call so that LogError can name the daemon being
		/// processed. After construction it holds the ID of the last daemon examined.
		/// </summary>
		private string performerID;

		#endregion

        /// <summary>
        /// This class is used as a "wrapper" of IJobScheduler.  Since named IGetJobScheduler is
        /// an interface which doesn't have the set{} for JobScheduler - making JobScheduler write only.
        /// This class will "host" IJobScheduler so that we will get read-write access to JobScheduler via this.jobScheduler.
        /// </summary>
        internal class JobSchedulerHost : IGetJobScheduler
        {
            /// <summary>
            /// Backing store for the scheduler; it is only reached through the outer class's
            /// JobScheduler property.
            /// </summary>
            private IJobScheduler jobSch;
            public IJobScheduler JobScheduler
            {
                get
                {
                    return jobSch;
                }
                set
                {
                    this.jobSch = value;
                }
            }
        }

		/// <summary>
		/// Read only by the finalizer. It decides whether garbage collection stops the accepters.
		/// </summary>
		private bool autoStop = true;
		
		#region PerformerEntryPoint: Constructor with startup parameters
		/// <summary> Constructor</summary>
		/// <param name="theAutoStop">shall the ImportDaemons automatically be stopped</param>
		/// <param name="performersToStart">If performersToStart is not null or empty then start just the daemons configured for this performerIDs.
		/// If not specified or null or empty then start all daemons that can be started.
		/// </param>
		public PMSDICOMSCPPerformer(bool theAutoStop, string[] performersToStart)
		{
			this.autoStop = theAutoStop;
			
			// The config-reading messages are logged only when this event is switched on. The
			// "starting daemons" message below is logged unconditionally.
			if (LogEvent.SCPPerformer.isOn)
			{
				Log.LogInfo(LogEvent.SCPPerformer, logStartReadConfig);
			}

            this.jobScheduler = new JobSchedulerHost();     
            
			this.configAccessLayer = Factory.ConfigurationAccessLayer;
						
			
			if (LogEvent.SCPPerformer.isOn)
			{
				Log.LogInfo(LogEvent.SCPPerformer, logEndReadConfig);
			}
			
			Log.LogInfo(LogEvent.SCPPerformer, logStartDaemons);

			// Each element is cast to IDataObject below, so the list must contain only data
			// objects.
			IList daemons = this.configAccessLayer.DICOMSCPPerformers;

			int startedDaemons = 0;

			
			if (daemons != null)
			{
				int nofDaemons = daemons.Count;
				
				// Created only when a daemon list exists. StartDaemon is called only inside this
				// block, so it never adds to a null list.
				connectionAcceptors = new ArrayList(nofDaemons);

				for (int i = 0; i < nofDaemons; i++)
				{
					// A false result means the entry was skipped or failed, and it is already
					// logged. Starting continues with the next entry.
					if (StartDaemon((IDataObject)daemons[i], performersToStart))
					{
						startedDaemons++;
					}
				}
			}			

			// Covers both a missing list and a list in which every entry was rejected or filtered
			// out.
			if (startedDaemons == 0)
			{
				Log.LogWarning(LogEvent.SCPPerformer, logNoDaemons);
			}

            // The trust lists below are static and are assigned only when at least one remote
            // repository is configured. When none is, numberOfRemoteNodes stays 0 and
            // IsIpAddressTrusted returns false without touching the unassigned lists.
            IList remoteNodes = configAccessLayer.RemoteDICOMNetworkRepositories;
            if (remoteNodes != null && remoteNodes.Count > 0)
            {
                numberOfRemoteNodes = remoteNodes.Count;
                string hostName = Dns.GetHostName();
                hostName = hostName.ToUpperInvariant();
                IPHostEntry hostEntry = Dns.GetHostEntry(hostName);

                IPAddress[] ipAddresses = hostEntry.AddressList;

                // Capacity covers the local host name, "LOCALHOST" and one name per remote node.
                trustedHostname = new List<string>(numberOfRemoteNodes + 2);

                // Capacity covers the loopback address, every local address and one per remote
                // node. For example, 3 remote nodes and 2 local addresses give 1 + 2 + 3 = 6.
                trustedIpAdress = new List<string>(numberOfRemoteNodes + ipAddresses.Length + 1);

                trustedHostname.Add(hostName);
                trustedHostname.Add(localhost.ToUpperInvariant());

                trustedIpAdress.Add(localhostIp);
                foreach (IPAddress ipAddress in ipAddresses)
                {
                    trustedIpAdress.Add(ipAddress.ToString());
                }
                // The dynamic list and the host-to-address map start empty. They are filled only
                // by IsIpAddressTrusted after a successful reverse and forward lookup.
                dynamicTrustedIpList = new List<string>();
                dhcpMapping = new Dictionary<string, IPAddress[]>();
                {
                    string iPAddress = null;
                    string hostnameValue = null;
                    for (int i = 0; i < numberOfRemoteNodes; i++)
                    {
                        iPAddress = DAIUtil.GetStringValue((IDataObject)remoteNodes[i], (uint)DicomNetworkRepositoryAttributes.RemoteNodeIPAddress);
                        hostnameValue = DAIUtil.GetStringValue((IDataObject)remoteNodes[i], (uint)DicomNetworkRepositoryAttributes.RemoteNodeHostname);

                        // Upper-casing configured names lets them match the upper-cased names
                        // produced by the reverse lookup in IsIpAddressTrusted.
                        if (!string.IsNullOrEmpty(hostnameValue))
                        {
                            hostnameValue = hostnameValue.ToUpperInvariant();
                        }

                        if (!string.IsNullOrEmpty(hostnameValue))
                        {
                            // A name or address is added only if it is not already present, so two
                            // repositories on one host add a single entry. Addresses are stored as
                            // the configured text and later matched by exact string comparison.
                            if (!trustedHostname.Contains(hostnameValue))
                            {
                                trustedHostname.Add(hostnameValue);
                                hostnameValue = null;
                            }
                        }

                        if (!string.IsNullOrEmpty(iPAddress))
                        {
                            if (!trustedIpAdress.Contains(iPAddress))
                            {
                                trustedIpAdress.Add(iPAddress);
                                iPAddress = null;
                            }
                        }
                    }
                }
            }
		}


        /// <summary>
        /// The destructor
        /// </summary>
        ~PMSDICOMSCPPerformer()
        {
            // StopDaemons runs from the finalizer only when auto-stop is enabled, either by the
            // constructor argument or through AutoStopMode.
            if (this.autoStop)
            {
                StopDaemons();
            }
        }
		/// <summary>
		/// Stop all Start-receiver threads
		/// </summary>
        /// 
        public virtual void StopDaemons()
        {
            // The lock serializes concurrent stop requests, for example from Shutdown and the
            // finalizer.
            lock (this)
            {
                if (connectionAcceptors != null)
                {
                    Log.LogInfo(LogEvent.SCPPerformer, logStopDaemons);
                    System.Collections.IEnumerator en = connectionAcceptors.GetEnumerator();
                    while (en.MoveNext())
                    {
                        ((ConnectionAccepter)en.Current).StopListening();
                    }

                    // Clearing the list makes any later call a no-op, so accepters are stopped at
                    // most once.
                    connectionAcceptors = null;
                }
            }
        }

        /// <summary>
        /// Write-only switch that changes whether the finalizer stops the accepters.
        /// </summary>
        public virtual bool AutoStopMode
        {
            // GET is not implemented
            set
            {
                this.autoStop = value;
            }
        }

	    private bool StartDaemon(IDataObject daemon, string[] performersToStart)
	    {
		    this.performerID = DAIUtil.GetStringValue(daemon, (uint)ImportDaemonAttributes.PerformerID);

		    if (this.performerID == null)
		    {
			    LogError("Missing PerformerID");
			    return false;
		    }
		
		
		    // Only a null array starts every configured daemon. A non-null array, even an empty
		    // one, starts only the IDs it contains, matched exactly and case-sensitively.
		    if (performersToStart != null)
		    {
			    // Check if performerID is in the list to start
			    bool found = false;
                for (int i = 0; i < performersToStart.Length; i++)
                {
                    if (this.performerID.Equals(performersToStart[i]))
                    {
					    found = true;
					    break;
				    }
			    }
                if (!found)
                {
				    return false;
			    }
		    }
                
		    Log.LogInfo(LogEvent.SCPPerformer, logStartDaemon + this.performerID);
		
		    string cfgServicedDicomRepositoryId = DAIUtil.GetStringValue(daemon, (uint)ImportDaemonAttributes.CfgServicedDicomRepositoryId);

            if (cfgServicedDicomRepositoryId == null)
            {
			    LogError("No cfgServicedDicomRepositoryId configured");
			    return false;
		    }

		
		    IDataObject cfgServicedDicomRepository = this.configAccessLayer.GetRepositoryDefinition(cfgServicedDicomRepositoryId);
		
		    if (cfgServicedDicomRepository == null)
		    {
			    LogError("***** The serviced DICOM repository '" + cfgServicedDicomRepositoryId + " is unknown");
			    return false;
		    }
		
		
		
		    bool userPresent = false;
		    // userPresent reports whether the attribute was actually set. A missing port therefore
		    // fails here instead of being read as some default number.
		    uint portNumber = DAIUtil.GetUInt32Value(cfgServicedDicomRepository, (uint)DicomNetworkRepositoryAttributes.PortNumber, ref userPresent);

		    if (!userPresent)
		    {
			    LogError("Empty PortNumber");
			    return false;
		    }

            string hostname = DAIUtil.GetStringValue(cfgServicedDicomRepository, (uint)DicomNetworkRepositoryAttributes.LocalNodeHostname);

		    string ipAddress = DAIUtil.GetStringValue(cfgServicedDicomRepository, (uint)DicomNetworkRepositoryAttributes.LocalNodeIPAddress);

		    // The daemon needs at least one of a local IP address or a local host name; either one
		    // alone is enough to pass.
		    if ((ipAddress == null) && (hostname == null))
		    {
			    LogError("Empty IPAddress and Hostname");
			    return false;
		    }
            try
            {
                // The accepter is built from the daemon entry itself and from this performer. It
                // is added to the list only if construction succeeds.
                ConnectionAccepter connectionAccepter = new ConnectionAccepter(daemon, false, this);
                connectionAcceptors.Add(connectionAccepter);
                Log.LogInfo(LogEvent.SCPPerformer, logSuccessfulStartedDaemon + this.performerID);
                return true;
            }
            catch (System.IO.IOException)
            {
                LogError("***** Could not create connectionAcceptor");
                return false;
            }
         }

		
		private void LogError(string msg)
		{
			// The message uses the performerID field, so it names the daemon currently being
			// processed.
			Log.LogUserRecoverableError(LogEvent.SCPPerformer, "***** SCPPerformer '" + this.performerID + msg + " (daemon not started)");
		}

			
	#endregion

    #region IComponentControl Interface
        /// <summary>
        /// The Activate method is not implemented; it only logs the call.
        /// </summary>
        /// <param name="dataset">Not used</param>
        /// <returns>null</returns>
        public IDataObject Activate(IDataObject dataset)
        {
            Log.LogInfoAlways(LogEvent.SCPPerformer, "Interface method Activate() is not implemented");
            return null;
        }

        /// <summary>
        /// The Deactivate method is not implemented; it only logs the call.
        /// </summary>
        /// <param name="dataset">Not used</param>
        /// <returns>null</returns>
        public IDataObject Deactivate(IDataObject dataset)
        {
            Log.LogInfoAlways(LogEvent.SCPPerformer, "Interface method Deactivate() is not implemented");
            return null;
        }

        /// <summary>
        /// This method would return the current state of the IComponentControl object.
        /// Not implemented here; it only logs the call.
        /// </summary>
        /// <returns>ComponentState.Unknown</returns>
        public ComponentState GetComponentState()
        {
            Log.LogInfoAlways(LogEvent.SCPPerformer, "Interface method GetComponentState() is not implemented");
            return ComponentState.Unknown;
        }

        /// <summary>
        /// The Initialize method is not used.
        /// </summary>
        /// <param name="dataset">Not used</param>
        /// <returns>null</returns>
        public IDataObject Initialize(IDataObject dataset)
        {
            Log.LogInfoAlways(LogEvent.SCPPerformer, "Interface method Initialize() is not implemented");
            return null;
        }

        /// <summary>
        /// Implements the Shutdown method of the ComponentControl interface.  It simply calls the StopDaemons()
        /// method of this class.
        /// </summary>
        /// <param name="dataset">Not used</param>
        /// <returns>null</returns>
        public IDataObject Shutdown(IDataObject dataset)
        {

            Log.LogInfoAlways(LogEvent.SCPPerformer, "Interface method Shutdown() is Called");
            // Shutdown is the only IComponentControl method here that acts; it stops all
            // accepters.
            this.StopDaemons();
            return null;
        }
    #endregion

    static PMSDICOMSCPPerformer()
    {
    }

        #region special trusted stuff
        /// <summary>
        /// These fields are static and shared by every instance. Each constructor that finds remote
        /// nodes replaces them.
        /// </summary>
        private static int numberOfRemoteNodes = 0;
        private static IList<string> trustedIpAdress;
        private static IList<string> trustedHostname;
        private static IList<string> dynamicTrustedIpList;
        private static IDictionary<string, IPAddress[]> dhcpMapping;

        /// <summary>
        /// Check if ipAddress is in the list of trusted IP addresses (ipAddressList)
        /// </summary>
        /// <param name="ipAddress">The ip address to check</param>
        /// <returns>TRUE if trusted, else FALSE</returns>
        public bool IsIpAddressTrusted(string ipAddress)
        {
            bool isTrusted = false;
            // Zero means the constructor found no remote repositories, so the lists below were
            // never created and no address is trusted.
            if (numberOfRemoteNodes == 0)
            {
                // no remote nodes configured
                return isTrusted;
            }

            // Fast path: exact text match against the configured addresses or against addresses
            // confirmed by an earlier lookup.
            if (trustedIpAdress.Contains(ipAddress) || dynamicTrustedIpList.Contains(ipAddress))
            {
                isTrusted = true;
            }
            else
            {
                // The string must be a valid IP address. IPAddress.Parse throws FormatException
                // otherwise.
                IPAddress iPAddress = IPAddress.Parse(ipAddress);
                StringBuilder result = new StringBuilder(256);

                // Reverse lookup through the native TLS helper into a buffer of 256 characters.
                // The address family is passed so that IPv4 and IPv6 addresses are both handled.
                NativeTLS.tls_native_gethostnamefromip(ipAddress, result.Capacity, (int)iPAddress.AddressFamily, result);
                
                string hostName = result.ToString();
                hostName = hostName.ToUpperInvariant();

                // Only names in the trusted host list go on to the forward lookup. The
                // upper-casing above matches the upper-cased configured names.
                if (hostName != null && trustedHostname.Contains(hostName))
                {
                    // The name found for the address must resolve back to that address
                    IPAddress[] newIpAddresses = Dns.GetHostAddresses(hostName);

                    // The caller's address must appear among the forward-lookup results. For
                    // example, a reverse result of PC1 is accepted only if PC1 resolves back to
                    // that same address.
                    if (Array.IndexOf(newIpAddresses, iPAddress) >= 0)
                    {
                        isTrusted = true;

                        if (dhcpMapping.ContainsKey(hostName))
                        {
                            // This ip address was registered before
                            // -> it is a DHCP host that has changed its ip address
                            IPAddress[] oldIpAddresses = dhcpMapping[hostName];

                            foreach (IPAddress oldIp in oldIpAddresses)
                            {
                                dynamicTrustedIpList.Remove(oldIp.ToString());
                            }

                            dhcpMapping[hostName] = newIpAddresses;
                        }
                        else
                        {
                            dhcpMapping.Add(hostName, newIpAddresses);
                        }

                        // Every address returned by the forward lookup is added, not just the
                        // caller's own. Later calls from any of them then pass the fast path.
                        foreach (IPAddress newIp in newIpAddresses)
                        {
                            dynamicTrustedIpList.Add(newIp.ToString());
                        }
                    }
                }
            }

            return isTrusted;
        }
        #endregion
    }
}
