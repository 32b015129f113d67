/*
 * Serves one DICOM association as the accepting side (SCP) on an already opened TCP/IP connection.
 * ConnectToRepository waits for the peer's associate request, checks the application context and
 * both AE titles against configuration, merges the two AE configurations, finishes the association
 * and hands the agreed SOP classes to the dictionary factory. Request commands are then pulled one
 * at a time and routed to a controller for their type; store, echo, find, move, N-ACTION and
 * N-EVENT-REPORT controllers share the single `controller` field, which is reused while the type
 * matches and replaced when it doesn't. Find matches, move results and event reports are passed to
 * that controller. The TCP connection must be set before ConnectToRepository, and
 * ConnectToRepository must succeed before anything is pulled.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.ServiceModel;
using System.Timers;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Description of DICOMNetworkDataRepository.
    /// </summary>
    public class DICOMNetworkDataRepositorySCPConnection : 
        DICOMNetworkDataRepositoryConnection, IDataSourceConnection, IRequestDataRepositoryConnection, ISetTCPIPConnection,
        IDICOMFindResult, IDICOMMoveResult, IDICOMNetworkStreamInput, IEventReport, ISessionID
    {
		///<summary>
		/// Network connection, associates with Dicom Connection
		/// </summary>
		internal ITCPIPNetworkConnection networkConnection;

		/// <summary>
		/// Specifies whether this connection is the owner of the SessionIDTable. 
		/// If so, the SessionIdTable is removed when the connection is closed.
		/// </summary>
		protected bool isSessionIdOwner = true;

		/// <summary>
		/// The dictionary factory set through ISetDictionaryFactory, used here as the DICOM network
		/// dictionary factory it must be: it gives the DICOM and root-model dictionaries and takes
		/// the SOP classes agreed on the association.
		/// </summary>
		private new IDICOMNetworkDataDictionaryFactory dictionaryFactory
		{
			// The cast throws InvalidCastException if the factory set on the base is not a DICOM
			// network dictionary factory.
			get { return (IDICOMNetworkDataDictionaryFactory) base.dictionaryFactory; }
		}

        /// <summary>
        /// Constructor
        /// </summary>
        public DICOMNetworkDataRepositorySCPConnection()
            : base()
        {
            // Kept as the prefix of every log message this class writes.
            formatClassName = ToString();
        }
        
        #region IDataSourceConnection Implementation

        /// <summary>
        /// Must be set before ConnectToRepository, which waits for the associate request on this
        /// connection.
        /// </summary>
        public virtual ITCPIPNetworkConnection TCPIPConnection
        {
            set
            {
                // Only stored here; nothing happens on the socket until ConnectToRepository.
                networkConnection = value;
            }
        }
       
        /// <summary>
        /// Connects to Dicom Repository as Server from Dicom SCP
        /// </summary>
        public override IDataRepositoryConnection ConnectToRepository()
        {
            // Without configuration the own AE title and timeout can't be read, so the call fails
            // at once with DatabaseNotloaded instead of accepting an association.
            if(configurationData == null)
            {                
                StringBuilder exceptionMessageBuilder = new StringBuilder();
                exceptionMessageBuilder.Append("DICOMNetworkDataRepositorySCPConnection");
                exceptionMessageBuilder.Append(" is not yet initialized");

                FailException fe = new FailException(exceptionMessageBuilder.ToString());
                fe.ErrorCode = PMStoSP.DatabaseNotloaded;
                throw fe;
            }
            try
            {
                // A new DICOM connection is created through the broker on each call and replaces
                // any previous one in the shared `connection` field.
                connection = (IDICOMConnection) contextBroker.CreateInstance("IDICOMConnection");
                // Stays 0 when the ConnectTimeout attribute is absent; the value is handed to
                // WaitForAssociate unchanged.
                uint ARTIMTimeoutSeconds = 0;
                IUInt32 iUint32 = (IUInt32) ConfigUtil.GetConfigAttributeValue(configurationData, SOPDicomTag.ConnectTimeout, false);
                if(iUint32 != null)
                {
                    ARTIMTimeoutSeconds = iUint32.Value;
                }
                // The order matters: the SOP classes given to the factory come from the
                // association negotiated here, so InitializeFactories can't run first.
                WaitForAssociateConnection(networkConnection, ARTIMTimeoutSeconds);
                InitializeFactories();
            }
            catch (IOException ex)
            {
                // I/O failures, including a rejected association or an unsupported application
                // context, are reported as DatabaseNotloaded.
                throw new FailException(" connection to Repository failed.", ex, PMStoSP.DatabaseNotloaded);                            
            }
            catch (NoConnectionException ex)
            {
                // AE title failures keep their own error code (ConnectionFail), so callers can
                // tell a configuration refusal from an I/O fault.
                throw new FailException(" connection to Repository failed.", ex, ex.ErrorCode);                            
            }
            
            // Reached only when the association is established; the bulk data factory is then
            // published through the property.
            BulkDataFactory = this.bulkDataFactory; 
            
            // Returns itself, since this object is both the repository connection and the source
            // connection.
            return this;
        }

        /// <summary>
        /// Pulls the data object
        /// </summary>
        /// <param name="parentSequenceNumber">
        /// A <see cref="System.Int32"/> Identifies the sequence number of the parent data object. 
        /// This will be useful when data objects are pulled with many data sets. 
        /// When the parent data set is pulled the parentSequenceNumber should be 0. 
        /// When a child data set is pulled, the code which calls the PullObject method should promote the 
        /// last sequence number and use it as the value of parentSequenceNumber.
        /// This is used by the data model and not by the consumers.
        /// OUTPUT PARAMETER
        /// </param>
        /// <param name="transferControl">
        /// A <see cref="System.Int32"/>
        /// Determines the transfer control. The valid values are 1 - Continue and 2 - Stop.
        /// OUTPUT PARAMETER
        /// </param>
        /// <returns>Data object</returns>
       public virtual IDataObject PullObject(out int parentSequenceNumber, out int transferControl)
        {
            // On success both outputs stay 0; only a DICOMException in a lost or idle association
            // state, or an IOException, sets transferControl to 2.
            parentSequenceNumber = 0;
            transferControl = 0;
            // The object is initialised with the DICOM dictionary before reading, so the
            // controller fills it against that dictionary.
            IPersistentDataObject persistentDataObject = (IPersistentDataObject) contextBroker.CreateInstance("IPersistentDataObject");
            ((IPkgDataObject) persistentDataObject).Init(null, dictionaryFactory.DICOMDictionary);
            try
            {
                ((IDataObjectInput) controller).ReadDataObject(persistentDataObject);
            }
            catch (DICOMException ex)
            {                
                IDICOMAssociateDescriptor ad = connection.AssociateDescriptor;
                // A DICOMException while the association is lost or in STATE_1 means the peer went
                // away: the transfer is stopped quietly with a null result, without logging or
                // aborting.
                switch((uint) ad.GetAssociationState())
                {
                    case (uint) DICOMAssociationState.ASSOCIATION_LOST:
                    case (uint) DICOMAssociationState.STATE_1:
                        transferControl = 2;  // Stop the transfer
                        return null;
                    default:
                        break;
                }
                // Any other association state is a real protocol fault, so it is logged, the
                // association is aborted and a FailException is thrown.
                Log.LogNonRecoverableError(LogEvent.repositoryConnection, formatClassName + 
                                                         " The dataobject can not be pulled.", ex); 
                Abort();
                throw new FailException("The dataobject can not be pulled.", ex, PMStoSP.GenericFault_Error);
            }
            catch (IOException ex)
            {
                Log.LogNonRecoverableError(LogEvent.repositoryConnection, formatClassName + 
                                                         "The dataobject can not be pulled.", ex); 
                // An I/O failure is always treated as fatal: transferControl is set to 2, the
                // association is aborted and the error is rethrown as a FailException.
                transferControl = 2;  // Stop the transfer
                Abort();
                throw new FailException("The dataobject can not be pulled.", ex, PMStoSP.GenericFault_Error);
            }
            return persistentDataObject;
        }
        
        /*
         * specifies the method to pull a list of data objects.
         * e.g. all the fields of a record
         * used for representing in a list of records in UI
         * 
         */
        public virtual IList PullObjects(out int parentSequenceNumber, out int transferControl)
        {
            throw new Exception("Method is not implemented yet.");
        }

        /// <summary>
        /// method to close the repository connection
        /// </summary>         
        public virtual void CloseSourceConnection()
        {
            // Delegates to the base close; this class adds no cleanup of its own.
            CloseRepositoryConnection();
        }

		/// <summary>
		/// Send Find Match 
		/// </summary>
		/// <param name="sendFindMatch">
		/// A <see cref="IDataObject"/>
		/// </param>
		/// <param name="status">
		/// A <see cref="System.UInt16"/>
		/// </param>
		public virtual void SendFindMatch(IDataObject sendFindMatch, ushort status)
		{
			// Works only after a C-FIND request has been pulled, because only then is the shared
			// controller a find SCP; any other controller type, or none, throws.
			if (controller == null || !(controller is DICOMFindSCP))
			{
				throw new FailException("Query Controller is not initialized");
			}
			((IDICOMFindResult) controller).SendFindMatch(sendFindMatch, status);
		}

		/// <summary>
		/// Set Move Result
		/// </summary>
		/// <param name="noOfSuccessfulOperations">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="noOfFailures">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="noOfWarnings">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="noOfPendingOperations">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="failedSops">
		/// A <see cref="System.Collections.ArrayList"/>
		/// </param>
        public virtual void SetMoveResult(int noOfSuccessfulOperations, int noOfFailures,
									  int noOfWarnings, int noOfPendingOperations, ArrayList failedSops)
		{
			// Ignored without error unless the current controller is a move SCP, so calls made
			// outside a C-MOVE have no effect.
			if (controller is DICOMMoveSCP)
			{
				((IDICOMMoveResult) controller).SetMoveResult(noOfSuccessfulOperations, noOfFailures,
															  noOfWarnings, noOfPendingOperations, failedSops);
			}
		}

		/// <summary>
		/// Global network stream input
		/// </summary>
		public virtual IByteInputStream NetworkInputStream
		{
			// A null connection raises IOException; a connection that doesn't implement
			// IDICOMNetworkStreamInput raises FailException. TransferSyntax and AssociationID
			// below follow the same two checks.
			get
			{
				if (connection == null)
				{
					throw new IOException("There is no connection to get the Network Stream From");
				}
				if (connection is IDICOMNetworkStreamInput)
				{
					return ((IDICOMNetworkStreamInput) connection).NetworkInputStream;
				}
				else
				{
                    throw new FailException("Access Level Connection does not implement IDICOMNetworkStreamInput");
				}
			}
		}

		/// <summary>
		/// Transfer Syntax from the connection
		/// </summary>
		public virtual string TransferSyntax
		{
			get
			{
				// Taken from the DICOM connection, so it reflects the transfer syntax of that
				// association.
				string transferSyntaxUID;

				if (connection == null)
				{
					throw new IOException("There is no connection to get the Network Stream From");
				}
				if (connection is IDICOMNetworkStreamInput)
				{
					transferSyntaxUID = ((IDICOMNetworkStreamInput)connection).TransferSyntax;
					return transferSyntaxUID;
				}
				else
				{
                    throw new FailException("Access Level Connection does not implement IDICOMNetworkStreamInput");
                }
			}
		}
	
		/// <summary>
		/// Association ID from the connection
		/// </summary>
		public virtual string AssociationID
		{
			get
			{
				string associationId;

				// Same checks as NetworkInputStream, including its error message text.
				if (connection == null)
				{
					throw new IOException("There is no connection to get the Network Stream From");
				}
				if (connection is IDICOMNetworkStreamInput)
				{
					associationId = ((IDICOMNetworkStreamInput) connection).AssociationID;
					return associationId;
				}
				else
				{
                    throw new FailException("Access Level Connection does not implement IDICOMNetworkStreamInput");
                }
			}
		}

		/// <summary>
		/// Send Event Up stream
		/// </summary>
		/// <param name="affectedSOPClassUID">
		/// A <see cref="System.String"/>
		/// </param>
		/// <param name="affectedSOPInstanceUID">
		/// A <see cref="System.String"/>
		/// </param>
		/// <param name="eventTypeID">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="eventInformation">
		/// A <see cref="IDataObject"/>
		/// </param>
		public override void SendEventReportRequest(string affectedSOPClassUID, string affectedSOPInstanceUID,
										   int eventTypeID, IDataObject eventInformation)
		{
			// Logs the controller creation message even when an existing event report SCP is
			// reused.
			if (LogEvent.dicomRequest.isOn)
			{
				Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMNEventReportSCP");
			}

			// Replaces any other controller, such as a find or move SCP, so calls that need that
			// controller no longer reach it after an event report is sent.
			if (controller == null || !(controller is DICOMNEventReportSCP))
			{
				controller = InitializeNEventReportSCP();
			}

			((IEventReport)controller).SendEventReportRequest(affectedSOPClassUID, affectedSOPInstanceUID,
												   eventTypeID, eventInformation);

		}
        #endregion

        #region DICOM Daemon access members
        public virtual IDaemonCmd PullDICOMRequestCommand()
        {
            // The one-element array acts as a flag the private overload can set; the loop repeats
            // while it is true. Example: an invalid C-STORE sets it to true and returns null, so
            // the next request is read; a valid C-ECHO leaves it false and its command is
            // returned.
            bool[] cmdHandled = new bool[] { true };
            IDaemonCmd requestCommand = null;
            while(cmdHandled[0])
            {
                // Only the result of the last pass is returned, so a command handled inside the
                // loop is never seen by the caller.
                requestCommand = PullDICOMRequestCommand(cmdHandled);
            }
            return requestCommand;
        }
        private IDaemonCmd PullDICOMRequestCommand(bool[] cmdHandled)
        {
            // Reset on every pass so that only the explicit failure-response paths below cause
            // another read.
            cmdHandled[0] = false;
            IDataObject requestCommand = (IDataObject)contextBroker.CreateInstance("IDataObject");
            ((IPkgDataObject)requestCommand).Init(null, dictionaryFactory.DICOMDictionary);
            // With no association nothing is read; null is returned and the flag stays false,
            // which ends the caller's loop.
            if (!Associated)
            {
                // Lost or idle associations are an expected end of the session and are not logged
                // as errors.
                IDICOMAssociateDescriptor ad = connection.AssociateDescriptor;
                switch((uint) ad.GetAssociationState())
                {
                    case (uint) DICOMAssociationState.ASSOCIATION_LOST:
                    case (uint) DICOMAssociationState.STATE_1:
                        // The association has been lost, do not print this as an error
                        break;
                    default:
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                             " Not Associated with SCU");
                        break;
                }
                return null;
            }
            
            // get the calling AE Title from the associate information, used below for error logging in case of
            // communication error with the DICOM-AE
            string callingAETitle = connection.AssociateDescriptor.CallingAETitle;

            // The three read failures share one handling path below.
            Exception exception = null;
            try
            {
                ReadDICOMRequest(requestCommand);
            }
            catch (DICOMException ex)
            {
                exception = ex;
            }
            catch (NoConnectionException ex)
            {
                exception = ex;
            }
            catch (IOException ex)
            {
                exception = ex;
            }

            if (exception != null)
            {
                if (LogEvent.dicomRequest.isOn)
                {
                    Log.LogDebug(LogEvent.dicomRequest, "Exception occured reading dicomRequestCommand.", exception);
                }

                // If the association has meanwhile been lost or returned to STATE_1, the failure
                // is treated as the peer closing and null is returned quietly.
                if (connection != null)
                {
                    IDICOMAssociateDescriptor ad = connection.AssociateDescriptor;
                    switch ((uint) ad.GetAssociationState())
                    {
                        case (uint) DICOMAssociationState.ASSOCIATION_LOST:
                        case (uint) DICOMAssociationState.STATE_1:
                            return null;
                    }
                }
                StringBuilder message = new StringBuilder();
                message.Append("DICOM Request could not be read from DICOM AE \"");
                message.Append(callingAETitle);
                message.Append("\". Error: ");
                message.Append(exception.Message);
                string errorMessageUser = message.ToString();

                // Any other failure is logged, the association is aborted, a message for the
                // calling AE is added to this session's table, and a FailException is thrown.
                Log.LogNonRecoverableError(LogEvent.dicomRequest, errorMessageUser, exception);
                Abort();
                SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.requestReadFailed, 
                    new string[] { callingAETitle, exception.Message }, new string[] { callingAETitle }, 101);

                FailException fe = new FailException(errorMessageUser);
                fe.ErrorCode = PMStoSP.GenericFault_Error;
                throw fe;
            }
            // The wrapper is built around the request so its command type can be read from the
            // command set.
            IDaemonCmd newCommand = (IDaemonCmd) contextBroker.CreateInstance("IDaemonCmd");
            newCommand.RequestCommand = requestCommand;
            uint requestType;
            try
            {
                // A request without a command field throws NotPresentException; it is then logged,
                // the association aborted and a FailException thrown.
                requestType = (uint) newCommand.CmdType;
            }
            catch (NotPresentException ex)
            {
                Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                         "Request type is not present.", ex); 
                Abort();
                throw new FailException("Request type is not present.", ex, PMStoSP.GenericFault_Error);
            }
            switch (requestType)
            {
                // Each accepted request type follows the same pattern: reuse or create the
                // controller for that type, subscribe it to the command's RequestCompleted event,
                // give it the request and let it validate.
                case (uint)DICOMPrimativeCommandType.C_STORE_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMStoreSCP");
                    }
                    // A controller of the same type is reused, so its state carries over between
                    // requests of the same association.
                    if (controller == null || !(controller is DICOMStoreSCP))
                    {
                        controller = InitializeStoreSCP();
                    }
                    // Every store command pulled adds this subscription to its own command object.
                    newCommand.RequestCompleted += ((DICOMStoreSCP) controller).OnRequestCompleted;
                    ((ISCPController) controller).RequestCommand = newCommand.RequestCommand;
                    // An invalid store request is answered with a failure response and the loop
                    // reads the next request instead of ending the association.
                    if (!((ISCPController) controller).IsValidRequest(newCommand.RequestCommand))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Invalid Store Request.");
                        newCommand.Response = (ushort) DICOMPrimativeCommandField.FAILURE_RESPONSE;
                        cmdHandled[0] = true;
                        return null;
                    }
                    break;
                case (uint)DICOMPrimativeCommandType.C_ECHO_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMEchoSCP");
                    }
                    if (controller == null || !(controller is DICOMEchoSCP))
                    {
                        controller = InitializeEchoSCP();
                    }
                    newCommand.RequestCompleted += ((DICOMEchoSCP) controller).OnRequestCompleted;
                    ((ISCPController) controller).RequestCommand = newCommand.RequestCommand;
                    // Unlike store, an invalid echo request aborts the whole association and ends
                    // the loop with null.
                    if (!((ISCPController) controller).IsValidRequest(newCommand.RequestCommand))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Invalid Echo Request.");
                        Abort();
                        return null;
                    }
                    break;
                case (uint)DICOMPrimativeCommandType.C_FIND_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMFindSCP");
                    }
                    
                    // Creating the find SCP also creates the session table if none exists yet.
                    if (controller == null || !(controller is DICOMFindSCP))
                    {
                        controller = InitializeFindSCP();
                    }

                    newCommand.RequestCompleted += ((DICOMFindSCP) controller).OnRequestCompleted;
                    ((ISCPController) controller).RequestCommand = newCommand.RequestCommand;
                    if (!((ISCPController) controller).IsValidRequest(newCommand.RequestCommand))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Invalid Find Request.");
                        newCommand.Response = (ushort) DICOMPrimativeCommandField.FAILURE_RESPONSE;
                        cmdHandled[0] = true;
                        return null;
                    }
                    break;
                case (uint)DICOMPrimativeCommandType.C_MOVE_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMMoveSCP");
                    }
                    if (controller == null || !(controller is DICOMMoveSCP))
                    {
                        controller = InitializeMoveSCP();
                    }
                    newCommand.RequestCompleted += ((DICOMMoveSCP) controller).OnRequestCompleted;
                    ((ISCPController) controller).RequestCommand = newCommand.RequestCommand;
                    // Invalid move requests, like find and store, get a failure response and the
                    // loop continues.
                    if (!((ISCPController) controller).IsValidRequest(newCommand.RequestCommand))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Invalid Move Request.");
                        newCommand.Response = (ushort) DICOMPrimativeCommandField.FAILURE_RESPONSE;
                        cmdHandled[0] = true;
                        return null;
                    }
                    break;
                case (uint)DICOMPrimativeCommandType.C_CANCEL_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Cancelling the Request");
                    }
                    // A cancel can only apply to a running find or move, so it must reach the
                    // existing controller; with any other controller the association is aborted.
                    if (controller == null || (!(controller is DICOMFindSCP) && !(controller is DICOMMoveSCP)))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + " Invalid Cancel Request");
                        Abort();
                        return null;
                    }
                    // Neither the request command nor the event subscription is replaced here, so
                    // the running find or move keeps its own request while judging the cancel.
                    if (!((ISCPController)controller).IsValidRequest(newCommand.RequestCommand))
                    {
                    	Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + " Invalid Cancel Request");
                    	newCommand.Response = (ushort) DICOMPrimativeCommandField.FAILURE_RESPONSE;
                    	cmdHandled[0] = true;
                    	return null;
                    }
                    break;
                case (uint)DICOMPrimativeCommandType.N_EVENT_REPORT_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMNEventReportSCU");
                    }

                    // Incoming N-EVENT-REPORT requests are handled by the SCU-type controller,
                    // while SendEventReportRequest uses the SCP-type one; the two replace each
                    // other in the shared field.
                    if (controller == null || !(controller is DICOMNEventReportSCU))
                    {
                        controller = InitializeNEventReportSCU();
                    }

                    newCommand.RequestCompleted += ((DICOMNEventReportSCU) controller).OnRequestCompleted;
                    ((ISCPController) controller).RequestCommand = newCommand.RequestCommand;
                    // Invalid requests of this type abort the association and end the loop with
                    // null.
                    if (!((ISCPController) controller).IsValidRequest(newCommand.RequestCommand))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Invalid N-Event-Report Request.");
                        Abort();
                        return null;
                    }
                    break;
                case (uint)DICOMPrimativeCommandType.N_ACTION_RQ_CMD:
                    if (LogEvent.dicomRequest.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomRequest, formatClassName + " Creating DICOMNActionSCP");
                    }

                    if (controller == null || !(controller is DICOMNActionSCP))
                    {
                        controller = InitializeNActionSCP();
                    }
                    newCommand.RequestCompleted += ((DICOMNActionSCP) controller).OnRequestCompleted;
                    ((ISCPController) controller).RequestCommand = newCommand.RequestCommand;
                    // Invalid N-ACTION requests abort the association and end the loop with null;
                    // the log text is the same as for N-EVENT-REPORT.
                    if (!((ISCPController) controller).IsValidRequest(newCommand.RequestCommand))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Invalid N-Event-Report Request.");
                        Abort();
                        return null;
                    }
                    break;
                // Unknown command types return null without setting the flag, so the loop ends;
                // the association is not aborted.
                default:
                    // Re-checked because the association can end while the request is being read.
                    if (!Associated)
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                                 " Not Associated with SCU");
                        return null;
                    }                    
                    Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                             " Unknown Request!");
                    return null;
            }
            return newCommand;
        }

        /// <summary>
        /// Reads the data set that follows a request command; unlike PullDICOMRequestCommand it
        /// reads once and does not loop.
        /// </summary>
        public virtual IDataObject PullDICOMRequestData()
        {
            IDataObject requestData = (IDataObject) contextBroker.CreateInstance("IDataObject");
            ((IPkgDataObject) requestData).Init(null, dictionaryFactory.DICOMDictionary);
            // The object is created before this check, so it is simply discarded when there is no
            // association.
            if (!this.Associated)
            {
                Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName + 
                                                         " Not Associated with SCU");
                return null;
            }
            
            // get the calling AE Title from the associate information, used below for error logging in case of
            // communication error with the DICOM-AE
            string callingAETitle = connection.AssociateDescriptor.CallingAETitle;

            try
            {
                ReadDICOMRequest(requestData);
            }
            catch (DICOMException exception)
            {
                // A DICOMException while the association is lost or in STATE_1 returns null
                // without logging or aborting.
                IDICOMAssociateDescriptor ad = connection.AssociateDescriptor;
                switch((uint) ad.GetAssociationState())
                {
                    case (uint) DICOMAssociationState.ASSOCIATION_LOST:
                    case (uint) DICOMAssociationState.STATE_1:
                        // The association has been lost, do not log this as an error
                        return null;
                }
                StringBuilder message = new StringBuilder();
                message.Append("DICOM Request could not be read from DICOM AE \"");
                message.Append(callingAETitle);
                message.Append("\". Error: ");
                message.Append(exception.Message);
                string errorMessageUser = message.ToString();

                // Other DICOM faults are logged with a stack trace, the association is aborted,
                // the session table gets a message naming the calling AE, and a FailException is
                // thrown.
                Log.LogStackTrace(LogEvent.dicomRequest, exception);
                Log.LogNonRecoverableError(LogEvent.dicomRequest, errorMessageUser, exception);
                Abort();
                SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.requestReadFailed,
                    new string[] { callingAETitle, exception.Message }, new string[] { callingAETitle }, 101);
                throw new FailException(errorMessageUser, exception, PMStoSP.GenericFault_Error);                
            }
            catch (IOException exception)
            {
                // I/O failures get the same treatment without the association state check, so they
                // always abort and throw.
                StringBuilder message = new StringBuilder();
                message.Append("DICOM Request could not be read from DICOM AE \"");
                message.Append(callingAETitle);
                message.Append("\". Error: ");
                message.Append(exception.Message);
                string errorMessageUser = message.ToString();

                Log.LogStackTrace(LogEvent.dicomRequest, exception);
                Log.LogNonRecoverableError(LogEvent.dicomRequest, errorMessageUser, exception);
                Abort();
                SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.requestReadFailed,
                    new string[] { callingAETitle, exception.Message }, new string[] { callingAETitle }, 101);
                throw new FailException(errorMessageUser, exception, PMStoSP.GenericFault_Error);
            }
            return requestData;                        
        }   
        #endregion
 
        #region Private Methods

        /// <summary>
        /// Steps, in order: wait for the associate request, check the application context, look up
        /// both AE titles, compare the called title with the own configured title, compose the
        /// configuration, build the response and finish. Every refusal sends an associate reject
        /// before throwing.
        /// </summary>
        private void WaitForAssociateConnection(ITCPIPNetworkConnection tcpPort, uint ARTIMTimeoutSeconds)
        {
            bool success;
            IDICOMAssociate dicomPort = (IDICOMAssociate) connection;
            IDICOMAssociateDescriptor ad = null;

            try
            {
                ad = dicomPort.WaitForAssociate(tcpPort, ARTIMTimeoutSeconds);
                // Only the standard DICOM application context name is accepted; anything else is
                // rejected and reported as IOException.
                if(!ad.ApplicationContextName.Equals("1.2.840.10008.3.1.1.1"))
                {
                    dicomPort.RejectAssociate((byte)1, (byte)1, (byte)2);
                    throw new IOException("Application Context is not supported!");
                }
                // Both AE titles are looked up in the network repository configuration; a null
                // result means that title is not configured.
                IDataObject aeTitleData = configurationAccessLayer.GetDICOMNetworkRepository(ad.CalledAETitle);
                IDataObject callingAEData = configurationAccessLayer.GetDICOMNetworkRepository(ad.CallingAETitle);
                // The own AE title is read from this connection's configuration and is the only
                // called title accepted.
                string configCalledAE = ConfigUtil.GetConfigStringValue(configurationData,SOPDicomTag.AETitle, true);
                string aeTitle = null;
                if(aeTitleData != null)
                {
                    aeTitle = DAIUtil.GetStringValue(aeTitleData, SOPDicomTag.AETitle);
                    // A configured entry with no AE title attribute is rejected like an unknown
                    // called AE.
                    if (aeTitle == null)
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, formatClassName 
                                                 + "Request type is not present.");
                        dicomPort.RejectAssociate((byte)1, (byte)1, (byte)7);
                            NoConnectionException nce = new NoConnectionException("Called AETitle not Configured! ");
                            nce.ErrorCode = PMStoSP.ConnectionFail;
                            nce.SubErrorCode = PxErr.CALL_DICOM_PEER;
                            throw nce;                        
                    }
                }
                    
                // The null check comes first so aeTitle is never dereferenced when the entry is
                // missing. Equals is case sensitive: with "STORE_SCP" configured, a request for
                // "store_scp" is rejected.
                if (aeTitleData == null || !aeTitle.Equals(configCalledAE) )
                {
                    dicomPort.RejectAssociate((byte)1, (byte)1, (byte)7);
                    NoConnectionException nce = new NoConnectionException("InValid Called AETitle! ");
                    nce.ErrorCode = PMStoSP.ConnectionFail;
                    nce.SubErrorCode = PxErr.CALL_DICOM_PEER;
                    throw nce;
                }
                
                // Assigned before the null check, so the peer configuration is null when the
                // calling AE is unknown.
                dicomPeerConfigurationData = callingAEData; 
                if( callingAEData == null)
                {
                    dicomPort.RejectAssociate((byte)1, (byte)1, (byte)3);
                    string logCAETMsg = "Calling AE Title \"" + ad.CallingAETitle + "\" not recognized (not configured)";
                    NoConnectionException nce = new NoConnectionException(logCAETMsg);
                    nce.ErrorCode = PMStoSP.ConnectionFail;
                    nce.SubErrorCode = PxErr.CALL_DICOM_PEER; // This error code does not mean somebody called the client, but the server, as is the case here.
                    // Records the refusal in the session table with both AE titles before
                    // throwing.
                    SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.aeTitleNotRecognized, 
                            new string[] { ad.CallingAETitle }, new string[] { ad.CallingAETitle,  ad.CalledAETitle }, 101);
                    throw nce;
                }

                try
                {
                    // The composed result replaces configurationData, so later reads such as the
                    // command timeout in InitializeNEventReportSCU use the merged settings for
                    // this peer.
                    IDataObject composedConfigurationData = composeConfigSettings.ComposeDICOMNetworkSCPRepositories(aeTitleData,
                        callingAEData, DICOMSOPConstants.dicomACPDefaultNetworkSCPSOPs);
                    configurationData = composedConfigurationData;
                } catch (ConfigComposeSettingsException e)
                {
                    dicomPort.RejectAssociate((byte)1, (byte)1, (byte)3);
                    // A compose failure is rejected and raised as NoConnectionException with
                    // ConnectionFail, which ConnectToRepository passes on with that code.
                    throw new NoConnectionException("Could not compose config data!", e, PMStoSP.ConnectionFail);
                }
                // The connection needs the composed settings before the response descriptor is
                // built and the association finished.
                connection.ConfigurationData = configurationData;

                IDICOMAssociateDescriptor ad2 = CreateAssociateDescriptor();

                // The called and calling AE configurations are passed so the role handling can use
                // both sides' settings.
                HandleScuScpRoleReversal(ad, ad2, aeTitleData, callingAEData);

                success = dicomPort.FinishAssociate(ad2);
            }
            catch (DICOMException exception)
            {
                // Takes the descriptor from the port again, since the local one may not be set
                // when WaitForAssociate itself failed.
                ad = dicomPort.AssociateDescriptor;
                // 0xFF is treated as no stored reject reason; otherwise the result, source and
                // reason recorded during negotiation are sent back.
                if(ad != null && ad.OutgoingRejectReason != 0xFF)
                {
                    dicomPort.RejectAssociate(ad.OutgoingRejectResult,
                                              ad.OutgoingRejectSource,
                                              ad.OutgoingRejectReason);
                } 
                else
                {
                    dicomPort.RejectAssociate((byte)1, (byte)1, (byte)1);
                }
                // Every DICOMException during association ends as IOException, which
                // ConnectToRepository maps to DatabaseNotloaded.
                throw new IOException("Association not established.", exception);
            }
            // A false result from FinishAssociate is also rejected and reported as IOException.
            if(!success)
            {
                dicomPort.RejectAssociate((byte)1, (byte)1, (byte)2);
                throw new IOException("Association not established.");
            }
        }

        /// <summary>
        /// Restricts the dictionary factory to the SOP classes agreed on this association.
        /// </summary>
        private void InitializeFactories()
        {
            IList supportedSOPs = AssociatedSOPs;
            dictionaryFactory.SupportedSOPs = supportedSOPs;
        }


        /// <summary>
        /// Objects created as IDataObject are cast for reading; the cast throws
        /// InvalidCastException if one is not modifiable.
        /// </summary>
        private void ReadDICOMRequest(IDataObject dicomObject)
        {
            // The request objects are created through the broker as IDataObject; they are read
            // into as the modifiable objects they are.
            ReadDICOMRequest((IDataObjectModify) dicomObject);
        }

        private void ReadDICOMRequest(IDataObjectModify dicomObject)
        {
            if (connection == null)
            {
                throw new IOException("There is no connection to read the dataobject from.");
            }
            // Locking on the connection keeps reads of the same connection from interleaving when
            // several threads pull at once.
            lock (connection)
            {
                ((IDataObjectInput)connection).ReadDataObject(dicomObject);
            }
        }

        /// <summary>
        /// Each Initialize method returns null when no association exists; otherwise it binds the
        /// new controller to the shared connection and the root model dictionary.
        /// </summary>
        private IDICOMController InitializeStoreSCP()
        {
            if (!Associated)
            {
                return null;
            }
            DICOMStoreSCP storeSCP = new DICOMStoreSCP();
            storeSCP.Connection = connection;
            storeSCP.Dictionary = dictionaryFactory.RootModelDictionary;
            return storeSCP;
        }

        private IDICOMController InitializeEchoSCP()
        {
            if (!Associated)
            {
                return null;
            }
            DICOMEchoSCP echoSCP = new DICOMEchoSCP();
            echoSCP.Connection = connection;
            echoSCP.Dictionary = dictionaryFactory.RootModelDictionary;
            return echoSCP;
        }

        private IDICOMController InitializeNEventReportSCU()
        {
            if (!Associated)
            {
                return null;
            }

            DICOMNEventReportSCU nEventReportSCU = new DICOMNEventReportSCU();

            // Sets the N-EVENT-REPORT timeout on the connection from the composed configuration
            // before the controller uses it.
            SetCommandSpecificTimeout(connection, configurationData, (ushort)DICOMPrimativeCommandType.N_EVENT_REPORT_RQ_CMD);

            nEventReportSCU.Connection = connection;
            nEventReportSCU.Dictionary = dictionaryFactory.RootModelDictionary;
            return nEventReportSCU;
        }

        private IDICOMController InitializeFindSCP()
        {
        	if (!Associated)
        	{
        		return null;
        	}
            
            // The find SCP needs a session table; it is created only if none exists, and
            // isSessionIdOwner records whether this connection created it.
            if (sessionStoreID == null)
            {
                SessionStoreUtils.CreateSessionTable(this, null, out sessionStoreID, out isSessionIdOwner);
            }
            
        	DICOMFindSCP findSCP = new DICOMFindSCP();
            // The session ID is copied only if the DICOM connection provides one; otherwise the
            // controller keeps its default.
            if (connection is ISessionID)
            {
                findSCP.SessionID = ((ISessionID)connection).SessionID;
            }
        	findSCP.Connection = connection;
        	findSCP.Dictionary = dictionaryFactory.RootModelDictionary;
        	return findSCP;
        }

        private IDICOMController InitializeMoveSCP()
        {
            if (!Associated)
            {
                return null;
            }
            DICOMMoveSCP moveSCP = new DICOMMoveSCP();
            // The move SCP gets the session ID the same way, but no session table is created for
            // it here.
            if (connection is ISessionID)
            {
                moveSCP.SessionID = ((ISessionID)connection).SessionID;
            }
            moveSCP.Connection = connection;
            moveSCP.Dictionary = dictionaryFactory.RootModelDictionary;
            return moveSCP;
        }

        private IDICOMController InitializeNActionSCP()
        {
            if (!Associated)
            {
                return null;
            }
            DICOMNActionSCP nActionSCP = new DICOMNActionSCP();
            nActionSCP.Connection = connection;
            nActionSCP.Dictionary = dictionaryFactory.RootModelDictionary;
            return nActionSCP;
        }

        private IDICOMController InitializeNEventReportSCP()
        {
            if (!Associated)
            {
                return null;
            }
            DICOMNEventReportSCP nEventReportSCP = new DICOMNEventReportSCP();
            nEventReportSCP.Connection = connection;
            nEventReportSCP.Dictionary = dictionaryFactory.RootModelDictionary;
            return nEventReportSCP;
        }
        #endregion
    }
}
