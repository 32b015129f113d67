/*
 * Serves DICOM C-FIND requests on one association. A request command arrives through
 * RequestCommand. IsValidRequest checks it, or checks a C-CANCEL against it, and picks candidate
 * object types from its SOP class. ReadDataObject reads the identifier, gives it one of those
 * types and verifies it. SendFindMatch then sends pending responses and OnRequestCompleted sends
 * the final one, after which Reset returns scpState to idle and releases anyone waiting to set the
 * next request command. When auditing is enabled, each identifier read is re-encoded and written
 * as an audit record that names the calling node.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// This class acts as a SCP for Finds.It can read the Finds and send the responses.  Based on the
    /// configuration setting it also logs audit records to the Central AuditRecord Repository.The Instance of this class
    /// is created by the <code>DICOMNativeAccessProvider</code> whenever a new association is received.
    /// Only a single instance is created for an association.
    /// </summary>
    public class DICOMFindSCP : DICOMNativeBase, IDataObjectInput, IDICOMFindResult, ISCPController
    {
        // few Members.
        private int scpState = 0;
        /// <summary>
        /// Candidate object types for the current query's SOP class. IsValidRequest fills this, and
        /// ReadDataObject fails if it is still null, so validation must come first.
        /// </summary>
        private IList objectTypes = null;
        /// <summary>
        /// Created lazily on the first ReadDataObject call and reused for later requests on this
        /// association.
        /// </summary>
        private IDataObjectVerifier findVerifier = null;
        private IAuditTrail auditTrailComponent = null;
        /// <summary>
        /// Read once in the constructor, so a change to the audit setting does not reach an
        /// instance that already exists.
        /// </summary>
        internal bool logAuditRecords;
        internal IDICOMAssociateDescriptor associateDescriptor = null;
        /// <summary>
        /// Records whether the peer presented a TLS certificate. It is worked out once per
        /// instance, the first time an identifier is read with auditing on.
        /// </summary>
        private bool secureNode = false;
        private bool secureNodeSet = false;
        /// <summary>
        /// Ensures the audit component's context, which describes the local host and the requesting
        /// node, is set only once per instance.
        /// </summary>
        private bool contextSet = false;
        /// <summary>
        /// These three values are filled by IsValidRequest and ReadDataObject and then read by
        /// ConstructAuditRecord.
        /// </summary>
        private String cuidForAuditRecord;
        private String keysForAuditRecord;
        private String syntaxUidforAuditRecord;

        /// <summary>
        /// Serves only as the monitor object for the scpState wait and pulse between RequestCommand
        /// and Reset.
        /// </summary>
        private int[] lockVariable = new int[1];

        /// <summary>
        /// The C-FIND request command being answered (set through RequestCommand). A C-CANCEL is
        /// checked against it, and the responses copy its SOP class and message ID.
        /// </summary>
        private IDataObject query;

        /// <summary>
        /// Constructor of the SCP. The FindSCP is constructed by the Framework.
        /// </summary>
        public DICOMFindSCP()
            : base()
        {
            callerLogEvent = LogEvent.dicomRequest;

            // Sets scpState to idle, pulsing only if the initial value differs from the idle
            // state, so the first RequestCommand does not block.
            Reset();

            logAuditRecords = AuditTrailUtil.IsAuditEnabled;

            // The audit component exists only when auditing is on, and every later use of it is
            // guarded by the same flag.
            if (logAuditRecords)
                auditTrailComponent = AuditTrailUtil.CreateAuditTrailComponent();
        }

        /// <summary>
        /// sets the request command that was readed from the association while creating the SCP.
        /// </summary>
        /// <param name="IDataObject">requestCommand</param>
        public virtual IDataObject RequestCommand
        {
            set
            {
                lock (lockVariable)
                {
                    // Blocks while a previous request is still being answered. Only Reset moves
                    // the state back to idle and pulses the lock, which normally happens after
                    // OnRequestCompleted sends the final response.
                    while (scpState != SCP_STATE_IDLE)
                    {
                        try
                        {
                            // An interrupt is swallowed and the loop waits again, so an
                            // interrupted caller still cannot replace a query that is in progress.
                            Monitor.Wait(lockVariable);
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        { }
                    }
                    // Stored under the lock so a C-CANCEL check or a response build never sees a
                    // query replaced halfway through a request.
                    this.query = value;
                }
            }
        }

        /// <summary>
		/// validates the find request.
		/// If the request is not valid false is returned.
		/// Overwrite this method if you want to implenent a detailed validation
		/// of the request by conditions of your configuration. After the first detection
		/// of an invalid request parameter you can link the IOException.
		/// </summary>
		/// <param name="IDataObject">request</param>
		public virtual bool IsValidRequest(IDataObject request)
        {
            try
            {
                // Any exception thrown inside this try, including those raised deliberately here,
                // is logged and turned into a false result.
                if (request == null)
                    ThrowIOException(null, "No DICOM_C_FIND_RQ/CANCEL received.", null);

                ushort commandField = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetUInt16Value(request, DICOMAttribute.DICOM_COMMAND_FIELD);
                // Only C-FIND and C-CANCEL commands are accepted; any other command field is
                // rejected.
                switch (commandField)
                {
                    case DICOM_C_FIND_RQ_FIELD:
                        break;
                    case DICOM_C_CANCEL_RQ_FIELD:
                        break;
                    default:
                        ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", ("[0x" + commandField + "]"));
                        break;
                }

                ushort commandDataType = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetUInt16Value(request, DICOMAttribute.DICOM_COMMAND_DATA_SET_TYPE);
                //Check for valid DATA type
                if (commandField == DICOM_C_FIND_RQ_FIELD && commandDataType == 0x0101)
                    ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE", ("[0x" + commandDataType + " expected: [0x" + 32u));

                // A cancel is valid only against a stored query that is itself a C-FIND request.
                if (commandField == DICOM_C_CANCEL_RQ_FIELD)
                {
                    if (query == null)
                        ThrowIOException(null, "Query request is not found", null);

                    int reqCmdField = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetUInt16Value(query, DICOMAttribute.DICOM_COMMAND_FIELD);
                    if (reqCmdField != DICOM_C_FIND_RQ_FIELD)
                        ThrowIOException(null, "Query request is not found", null);

                    string sResCmdMsgID = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringRepresentationOfValue(query, DICOMAttribute.DICOM_MESSAGE_ID);
                    string sReqMesageID = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringRepresentationOfValue(request, DICOMAttribute.DICOM_MESSAGE_ID_BEING_RESPONDED_TO);

                    // The message IDs are compared as strings. For example, a stored query with
                    // message ID 7 is cancelled only by a cancel whose "being responded to" ID is
                    // also 7, and any other ID gives false without an error.
                    if (sResCmdMsgID.Equals(sReqMesageID))
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception excep)
            {
                LogError(excep, "No valid Request.", null);
                return false;
            }


            // The SOP class is read from the stored query, not from the request argument. This
            // line runs only for C-FIND requests, since cancels return earlier.
            String reqCUID = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringRepresentationOfValue(query, DICOMAttribute.DICOM_AFFECTED_SOP_CLASS_UID);
            if (logAuditRecords == true)
            {
                cuidForAuditRecord = reqCUID;
            }
            objectTypes = dictionary.GetObjectTypesForSOP(reqCUID);

            // This exception is raised outside the try, so it reaches the caller instead of being
            // turned into a false result.
            if (objectTypes == null)
            {
                ThrowFailException(null, "The objectTypes cannot be determined by the SOP class of the query request command", null);
            }

            return true;
        }


        /// <summary>
		/// Send a response to the Request data object back to the SCU.
		/// </summary>
		/// <param name="response">response</param>
        public virtual void OnRequestCompleted(ushort response)
        {
            try
            {
                // The state stays non-idle until the Reset in the finally block, which then wakes
                // a blocked RequestCommand setter.
                scpState = SCP_STATE_SENDING_RESPONSE;
                // Passing true marks the response as final, with no data set attached.
                CreateFindResponseCommandSet(response, true);
                WriteDataObject(responseCommand, RESPONSE_COMMAND);
            }
            catch (Exception e)
            {
                LogError(e, "Unable to send the Response to SCU", null);
                // If the response cannot be written, the association is aborted. A failed abort is
                // only logged, so this method never throws.
                try
                {
                    ((IDICOMAssociate)connection).Abort();
                }
                catch (Exception e1)
                {
                    LogError(e1, "Unable to send the Response to SCU", null);
                }
            }
            finally
            {
                // Runs even when sending fails, so the instance always becomes ready for the next
                // request.
                Reset();
            }
        }

        /// <summary>
        /// Read a data object from the association. The data object type returned depends
        /// on the SOP class that was requested.
        /// </summary>
        /// <param name="IDataObjectModify">dataObject</param>
        public virtual void ReadDataObject(IDataObjectModify dataObject)
        {
            // A missing connection is reported before any state changes.
            if (connection == null)
            {
                ThrowIOException(null, "There is no connection to read the dataobject from.", null);
            }
            try
            {
                // While the state is not idle, a new request command cannot be set.
                scpState = SCP_STATE_RECEIVING_DATA;
                ReadDataObject(dataObject, RESPONSE_DATA);
            }
            catch (Exception e)
            {
                ThrowIOException(e, "readDataObject failed!", null);
            }
            if (dataObject == null)
            {
                ThrowIOException(null, "The dataObject read is null", null);
            }
            string level = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(dataObject, DICOMAttribute.DICOM_QUERY_RETRIEVE_LEVEL);
            // The level is required because it selects the object type below.
            if (level == null)
            {
                ThrowFailException(null, "TheQuery Request doesnt have the Attribute DICOM_QUERY_RETRIEVE_LEVEL", null);
            }
            // Lowercasing both sides with the invariant culture makes the match below independent
            // of case.
            level = level.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (objectTypes == null)
            {
                ThrowFailException(null, "The objectTypes cannot be determined by the SOP class of the query request command", null);
            }
            String type = null; ;


            // The first entry whose lowercased value contains the level wins. For example, level
            // "SERIES" becomes "series" and matches the first type containing "series", so the
            // order of objectTypes decides between entries that share that substring.
            for (int each = 0; each < objectTypes.Count; each++)
            {
                IString stringObject = (IString)objectTypes[each];
                if (stringObject != null)
                {
                    if (stringObject.Value.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(level) != -1)
                    {
                        type = stringObject.Value;
                        break;
                    }
                }
            }
            // A query with a level that matches no candidate type fails here, before verification.
            if (type == null)
            {
                ThrowFailException(null, "Unable to deduce the Object type of the query request", null);
            }

            ((IPkgDataObject)dataObject).Type = type;

            if (findVerifier == null)
            {
                InitialiseFindVerifier();
            }

            // The verifier is set to reject invalid objects rather than repair them, so a failed
            // check stops processing with an exception.
            if (!findVerifier.VerifyDataObject(dataObject))
            {
                ThrowFailException(null, "The query request received is invalid according to DICOM", null);
            }
            if (logAuditRecords == true)
            {
                if (secureNodeSet == false)
                {
                    // Captured once, because Requestor later reads the calling AE title, address
                    // and host name from this descriptor.
                    associateDescriptor = ((IDICOMAssociate)connection).AssociateDescriptor;
                    secureNode = (associateDescriptor.TLSCertificate != null);
                    secureNodeSet = true;
                }

                keysForAuditRecord = "";
                System.IO.MemoryStream MemoryOutputStream = new System.IO.MemoryStream();
                DICOMDataObjectOutputStream DICOMOutputStream = new DICOMDataObjectOutputStream((new Zentevik.EvvaVex.Private.Base.Utilities.IO.StreamToByteOutputStreamConverter(MemoryOutputStream)), dictionary);
                IDICOMTransferSyntax syntaxForDS = null;

                // The identifier is encoded with the read connection's transfer syntax when it is
                // known. Otherwise it falls back to the DICOM default, Implicit VR Little Endian.
                if (readConnection is Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access.IConfigDICOMTransferSyntax)
                    syntaxForDS = ((Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access.IConfigDICOMTransferSyntax)readConnection).TransferSyntax;
                else
                {
                    syntaxForDS = new DICOMTransferSyntax();
                    syntaxForDS.InitFromUID("1.2.840.10008.1.2");
                }

                DICOMOutputStream.TransferSyntax = syntaxForDS;

                // Re-encodes the received identifier into memory, so the audit record holds its
                // bytes as they would appear under that syntax.
                DICOMOutputStream.WriteDataObject(dataObject);
                Byte[] byteArray = MemoryOutputStream.ToArray();

                // The hex dump is built only when audit-trail logging is on. For example, the
                // bytes 0x08 and 0x00 become "08 00", and the final Trim removes the trailing
                // space.
                if (LogEvent.auditTrail.IsOn)
                {
                    StringBuilder sb = new StringBuilder(byteArray.Length);

                    foreach (byte b in byteArray)
                    {
                        sb.Append(b.ToString("X2")); // "X2" ensures that byte is converted to 2 char Hex format
                        sb.Append(" ");
                    }

                    Log.LogInfo(LogEvent.auditTrail, "C-FIND DataSet Received is: " + sb.ToString().Trim());
                }

                // The audit record stores the same bytes as Base64 text, together with the UID of
                // the syntax used to encode them.
                keysForAuditRecord = Convert.ToBase64String(byteArray);

                syntaxUidforAuditRecord = syntaxForDS.TransferSyntaxUID;

                MemoryOutputStream.Close();
                MemoryOutputStream.Dispose();

                // The context needs associateDescriptor, which is set above, so this step must
                // stay after the descriptor is captured.
                if (contextSet == false)
                {
                    auditTrailComponent.Context = CreateDefaultObject();
                    contextSet = true;
                }

                AuditTrailUtil.Audit(auditTrailComponent, ConstructAuditRecord());

            }

        }

        /// <summary>
        /// Send a response to FindMatch object back to the SCU.This method takes the Object
        /// IDataObject So that responses can be sent in a batch (i.e. various object multiple FindMatch objects at time).
        /// </summary>
        /// <param name="findMatch">findMatch</param>
        /// <param name="response">response</param>
        public virtual void SendFindMatch(IDataObject findMatch, ushort response)
        {
            try
            {
                // Unlike OnRequestCompleted, this does not reset, so the state stays busy until
                // the final response is sent.
                scpState = SCP_STATE_SENDING_RESPONSE;
                // Passing false marks the response as pending with a data set following, and the
                // match is written right after the command.
                CreateFindResponseCommandSet(response, false);
                WriteDataObject(responseCommand, RESPONSE_COMMAND);
                WriteDataObject(findMatch, RESPONSE_DATA);
            }
            catch (Exception e)
            {
                LogError(e, "Unable to send the Response to SCU", null);
                // A send failure aborts the association and is only logged, so this method never
                // throws.
                try
                {
                    ((IDICOMAssociate)connection).Abort();
                }
                catch (Exception e1)
                {
                    LogError(e1, "Unable to send the Response to SCU", null);
                }
            }
        }

        /// <summary>
        /// Resets the DICOMFindSCP so that it is ready to serve another request
        /// </summary>
        protected override void Reset()
        {
            // The base reset runs before the state is changed and waiters are woken.
            base.Reset();
            lock (lockVariable)
            {
                // Waiters are pulsed only on a real change to idle, so a repeated Reset does
                // nothing here.
                if (scpState != SCP_STATE_IDLE)
                {
                    scpState = SCP_STATE_IDLE;
                    Monitor.PulseAll(lockVariable);
                }
            }
        }

        /// <summary>
        /// Creates the Response for sending back to the SCU
        /// </summary>
        /// <param name="response"></param>
        /// <param name="finalCommand"></param>
        private void CreateFindResponseCommandSet(ushort response, bool finalCommand)
        {
            // The response command object is built once and reused. Later calls only overwrite its
            // data set type, SOP class, message ID and status.
            if (responseCommand == null)
            {
                responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scpBroker);
                IDataObjectWriteAccess responseCmdModify = responseCommand;
                // In DICOM, a response command field is the request field with bit 0x8000 set, so
                // C-FIND-RQ 0x0020 gives C-FIND-RSP 0x8020.
                DataItemsFactoryUtil.SetIUInt16(responseCmdModify, DICOMAttribute.DICOM_COMMAND_FIELD, (ushort)(0x8000 + DICOM_C_FIND_RQ_FIELD)); // DICOM_C_FIND_RSP_FIELD
            }

            if (finalCommand)
            {
                // 0x0101 means no data set follows, which is used for the final response.
                DataItemsFactoryUtil.SetIUInt16(responseCommand, DICOMAttribute.DICOM_COMMAND_DATA_SET_TYPE, (ushort)257);  // 0x0101
            }
            else
            {
                DataItemsFactoryUtil.SetIUInt16(responseCommand, DICOMAttribute.DICOM_COMMAND_DATA_SET_TYPE, (ushort)258); // 0x0102
            }

            // The SOP class and message ID are copied from the stored query, so a query must have
            // been set before any response is built.
            String responseCUID = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(query, DICOMAttribute.DICOM_AFFECTED_SOP_CLASS_UID);
            Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.SetStringValue(responseCommand, DICOMAttribute.DICOM_AFFECTED_SOP_CLASS_UID, responseCUID, DICOM.DICOMVR.VR_100Id1);

            ushort msgIdRes = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetUInt16Value(query, DICOMAttribute.DICOM_MESSAGE_ID);
            Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.SetUInt16Value(responseCommand, DICOMAttribute.DICOM_MESSAGE_ID_BEING_RESPONDED_TO, msgIdRes);
            DataItemsFactoryUtil.SetIUInt16(responseCommand, DICOMAttribute.DICOM_STATUS, response);
            // DICOM status 0x0000 means success and 0xFF00 and 0xFF01 mean pending. Every other
            // status is also recorded in the session table for this session.
            switch (response)
            {
                case 0x0000:
                    break;
                case 0xff00:
                    break;
                case 0xFF01:
                    break;
                default:
                    ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCP(response, sessionStoreID, 101);
                    break;
            }
        }

        /// <summary>
        /// creates a default dataobject verifier to use
        /// </summary>
        private void InitialiseFindVerifier()
        {
            // The verifier instance comes from the "DEFAULT" broker and is configured to log at
            // warning level and to reject invalid objects rather than repair them.
            findVerifier = (IDataObjectVerifier)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DEFAULT").CreateInstance("IDataObjectVerifier");

            findVerifier.LogLevel = LogEvent.warning;
            findVerifier.InformationModelVerifyMode = 1;

            findVerifier.DataDictionary = dictionary;
            findVerifier.SetAcceptanceTolerance(true, false, false, false, false, true, false);
            findVerifier.RepairInvalidDataObjects = false;
            findVerifier.RejectInvalidDataObjects = true;
        }

        /// <summary>
        /// A new remote-node object is built on each read, from the association descriptor captured
        /// in ReadDataObject.
        /// </summary>
        private IDataObject Requestor
        {
            get
            {
                IDataObject remoteNodeDataObject = AuditTrailUtil.CreateRemoteNodeObject(associateDescriptor.CallingAETitle, associateDescriptor.TCPIPAddressURL, associateDescriptor.PeerHostName);
                return remoteNodeDataObject;
            }
        }

        private IDataObject ConstructAuditRecord()
        {
            // Wraps a query object that holds the encoded keys, their transfer syntax UID, the SOP
            // class as a one-element array and a fixed integer 0.
            IDataObject resultObject = AuditTrailUtil.CreateAuditDataObject("IHEYr4");

            IDataObject qObject = AuditTrailUtil.CreateAuditDataObject("DicomQueryObject");
            DataItemsFactoryUtil.SetIString(qObject, 0x30016004u, keysForAuditRecord);
            DataItemsFactoryUtil.SetIString(qObject, 0x30016059u, syntaxUidforAuditRecord);
            DataItemsFactoryUtil.SetIStringArray(qObject, 0x30016006u, new string[] { cuidForAuditRecord });
            DataItemsFactoryUtil.SetIInt32(qObject, 0x3001605Au, 0);

            //set the object in final record
            DataItemsFactoryUtil.SetIDataObject(resultObject, 0x30016047u, qObject);

            return resultObject;
        }
        /// <summary>
        /// Holds the local host name and the requesting node, and is used once as the audit
        /// component's context.
        /// </summary>
        private IDataObject CreateDefaultObject()
        {
            IDataObject defaultObject = AuditTrailUtil.CreateAuditDataObject("AuditRecordDefaults");
            DataItemsFactoryUtil.SetIString(defaultObject, 0x30016038u, AuditTrailUtil.LocalNodeHostName);
            DataItemsFactoryUtil.SetIDataObject(defaultObject, 0x30016005u, Requestor);
            return defaultObject;
        }


    }
}
