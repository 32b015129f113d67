/*
 * Holds the state and helpers shared by the DICOM native protocol classes. This covers the
 * connection with its cached read and write views, the data dictionary, the current request and
 * response objects, and the subclass's log category. WriteDataObject and ReadDataObject move data
 * objects over the connection with optional debug tracing and turn failures into exceptions. Every
 * Throw helper logs first through LogError, which also calls Reset, so each reported error clears
 * the current response and request data before the exception leaves. The constants name DICOM
 * command elements, command values and value representations.
 */
using System;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using System.IO;
using System.Text;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    public abstract class DICOMNativeBase : IDICOMController
    {
    	/// <summary>
    	/// These labels appear only in trace and error text, to name which object is being sent or
    	/// received.
    	/// </summary>
    	protected const string REQUEST_COMMAND = "requestCommand";
        protected const string REQUEST_DATA = "requestData";
        protected const string CANCEL_REQUEST = "cancelRequest";
        protected const string RESPONSE_COMMAND = "responseCommand";
        protected const string RESPONSE_DATA = "responseData";
        protected const string SENDING = "Sending ";
        protected const string RECEIVED = "Received ";
        protected const string FS = ": ";
    	
        /// <summary>
        /// Static, so every instance of every subclass shares one counter for outgoing message IDs.
        /// </summary>
        protected static int sequenceNr = 0;
        protected IDICOMConnection connection;
        protected IDataObjectInput readConnection;
        protected IDataObjectOutput writeConnection;
        protected string sessionStoreID;

        protected IDataDictionary dictionary;
        /// <summary>
        /// Fetched once by name and passed to DataItemsFactoryUtil.CreateDataObject when the
        /// requester side and the provider side build data objects.
        /// </summary>
        protected static readonly Broker scuBroker = Broker.GetBroker("DICOM_SCU");
        protected static readonly Broker scpBroker = Broker.GetBroker("DICOM_SCP");
        /// <summary>
        /// Requester and provider state values; Reset returns scuState to the idle value.
        /// </summary>
        protected static readonly int SCU_STATE_RECEIVING_RESPONSE = 3;
        protected static readonly int SCU_STATE_IDLE = 0;
        protected static readonly int SCU_STATE_SENDING_REQUEST = 1;
        protected static readonly int SCU_STATE_WAIT_FOR_RESPONSE = 2;

        protected static readonly int SCP_STATE_IDLE = 0;
        protected static readonly int SCP_STATE_RECEIVING_DATA = 2;
        protected static readonly int SCP_STATE_SENDING_RESPONSE = 1;

        protected int scuState = SCU_STATE_IDLE;
        protected IDataObject requestCommand;
        protected IDataObject requestData;
        protected IDataObject responseCommand;
        protected IDataObject responseData;

        /// <summary>
        /// Subclasses replace this in their constructors. It selects the category for both debug
        /// traces and error logging.
        /// </summary>
        protected BaseLogEvent callerLogEvent = LogEvent.Internal;

        private static readonly string EOL = SystemConstants.eol;

        public DICOMNativeBase()
        {
        }

        /// <summary>
        /// Clears everything about the current exchange except requestCommand and the connection,
        /// then passes the session ID to SessionStoreUtils.LogMessagesInSessionTableToService. It
        /// runs after each response the provider sends and at the end of every LogError call.
        /// </summary>
        protected virtual void Reset()
        {
            requestData = null;
            responseCommand = null;
            responseData = null;
            scuState = SCU_STATE_IDLE;
            SessionStoreUtils.LogMessagesInSessionTableToService(sessionStoreID);
        }

        // Behavior

        public string SessionID
        {
            get
            {
                return sessionStoreID;
            }
            set
            {
                sessionStoreID = value;
            }
        }

        public virtual IDICOMConnection Connection 
        {
            get
            {
                return connection;
            }
            set
            {
                // The read and write views are cached here. If the connection lacks one of these
                // interfaces, that view stays null, and any later read or write through it fails.
                connection = value;
                if (connection is IDataObjectInput)
                {
                    readConnection = (IDataObjectInput)connection;
                }
                else
                {
                    readConnection = null;
                }

                if (connection is IDataObjectOutput)
                {
                    writeConnection = (IDataObjectOutput)connection;
                }
                else
                {
                    writeConnection = null;
                }
            }
        }

        public virtual IDataDictionary Dictionary
        {
            get
            {
                return dictionary;
            }
            set
            {
                dictionary = value;
            }
        }

        protected virtual void WriteDataObject(IDataObject dataObject, string info)
        {
            // The trace includes the full text of the data object, and it is built only when the
            // caller's log category is on and LogEvent.unknown is off.
            if (callerLogEvent.isOn)
            {
                if (!LogEvent.unknown.isOn)
                {
                    StringBuilder mb = new StringBuilder();
                    mb.Append(SENDING);
                    mb.Append(info);
                    mb.Append(FS);
                    mb.Append(dataObject);

                    Log.LogDebug(callerLogEvent, mb.ToString());
                }
            }

            try
            {
                // A FailException from the write is logged and thrown on. Any other exception,
                // including one caused by a null writeConnection, is logged and, unless it is
                // already an IOException, replaced by a DICOMException.
                writeConnection.WriteDataObject(dataObject);
            }
            catch (FailException ex)
            {
                string actionName = "Error in write";
                ThrowFailException(ex, actionName, null);
            }
            catch (Exception ex)
            {
                string actionName = "Error in write";
                ThrowIOException(ex, actionName, null);
            }
        }


        protected virtual void ReadDataObject(IDataObjectModify dataObject, string info)
        {
            try
            {
                // Only an IOException is caught, logged and rethrown here; any other exception
                // propagates without being logged. The trace comes after the read so that it shows
                // the filled object.
                readConnection.ReadDataObject(dataObject);
            }
            catch (System.IO.IOException ex)
            {
                String actionName = "Error in read";
                ThrowIOException(ex, actionName, null);
            }
            if (callerLogEvent.isOn)
            {
                if (!LogEvent.unknown.isOn)
                {
                    StringBuilder mb = new StringBuilder();
                    mb.Append(RECEIVED);
                    mb.Append(info);
                    mb.Append(FS);
                    mb.Append(dataObject);
                    Log.LogDebug(callerLogEvent, mb.ToString());
                }
            }
        }


        /// <summary>Status of a successful DIMSE response.</summary>
        protected const ushort RESP_SUCCESS = 0x0000;

        /// <summary>As ThrowFailException(e, msg, details) without details.</summary>
        protected void ThrowFailException(Exception e, string msg)
        {
            ThrowFailException(e, msg, null);
        }

        /// <summary>As ThrowIOException(e, msg, details) without details.</summary>
        protected void ThrowIOException(Exception e, string msg)
        {
            ThrowIOException(e, msg, null);
        }

        /// <summary>As LogError(t, msg, details) without details.</summary>
        protected void LogError(Exception t, string msg)
        {
            LogError(t, msg, null);
        }

        // Summary:
        //     Throws an exception and logs the given context info
        protected virtual void ThrowFailException(Exception e, string msg, string details)
        {
            // Logs first, then throws e itself whenever one is given. With no e, a new
            // FailException marked as already logged is thrown.
            LogError(e, msg, details);
            if (e != null)
                throw e;
            if (e == null || !(e is FailException))
            {
                FailException ex = new FailException(msg, e);
                ex.AlreadyLogged = true;
                throw ex;
            }
        }

        // Summary:
        //     Throws an exception and logs the given context info
        protected virtual void ThrowNotPresentException(Exception e, string msg, string details)
        {
            // A NotPresentException is thrown on unchanged. Anything else, including no exception
            // at all, is wrapped in a new NotPresentException marked as already logged.
            LogError(e, msg, details);
            if (e == null || !(e is NotPresentException))
            {
                NotPresentException ex = new NotPresentException(msg, e);
                ex.AlreadyLogged = true;
                throw ex;
            }
            else
                throw (NotPresentException)e;
        }

        // Summary:
        //     Logs the given context info and throws IOException
        protected virtual void ThrowIOException(Exception e, string msg, string details)
        {
            // An IOException is thrown on unchanged. Any other cause, or none, produces a
            // DICOMException built only from msg and marked as already logged.
            LogError(e, msg, details);
            if (e == null || !(e is System.IO.IOException))
            {
                DICOMException ex = new DICOMException(msg);

                ex.AlreadyLogged = true;
                throw ex;
            }
            else
                throw (System.IO.IOException)e;


        }

        protected virtual void LogError(Exception t, string msg, string details)
        {
            // The message is laid out as the object's ToString, then the AE titles from the
            // association when they can be read, then msg, then on a new line the details after
            // patient anonymization.
            StringBuilder sb = new StringBuilder();
            sb.Append(this.ToString());
            if (this.connection != null)
            {
                // An error while reading the association descriptor is swallowed, so the failure
                // being reported still gets logged.
                try
                {
                    IDICOMAssociateDescriptor ad = connection.AssociateDescriptor;
                    string CalledAE = ad.CalledAETitle;
                    string CallingAE = ad.CallingAETitle;
                    sb.Append("Received from: [").Append(CalledAE).Append("] to [");
                    sb.Append(CallingAE).Append("]: ");
                }
                catch (Exception)
                {
                }

            }
            sb.Append(msg);
            if (details != null)
            {
                sb.Append(EOL);
                sb.Append("Details: ");
                // Details can hold a dumped data object, as the echo requester passes
                // responseCommand.ToString(), so they go through PatientAnonymization before being
                // logged.
                sb.Append(PatientAnonymization.AnonymizePatientInfoForDeployment(details));
            }

            Log.LogUserRecoverableError(callerLogEvent, sb.ToString(), t);
            // Because of this call, each Throw helper and each direct LogError call discards the
            // current response and request data.
            Reset();
        }

        /// <summary>Reads into a data object given as plain IDataObject (it must be modifiable).</summary>
        protected virtual void ReadDataObject(IDataObject dataObject, string info)
        {
            // The cast throws InvalidCastException when the object does not implement
            // IDataObjectModify.
            ReadDataObject((IDataObjectModify)dataObject, info);
        }

        #region DIMSE command constants
        // Command element tags (PS3.7 annex E) and data element tags the DIMSE services use.
        public const uint DICOM_AFFECTED_SOP_CLASS_UID = 0x00000002;
        public const uint DICOM_REQUESTED_SOP_CLASS_UID = 0x00000003;
        public const uint DICOM_COMMAND_FIELD = 0x00000100;
        public const uint DICOM_MESSAGE_ID = 0x00000110;
        public const uint DICOM_MESSAGE_ID_BEING_RESPONDED_TO = 0x00000120;
        public const uint DICOM_COMMANDGROUP_DATA_SET_TYPE = 0x00000800;
        public const uint DICOM_STATUS = 0x00000900;
        public const uint DICOM_AFFECTED_SOP_INSTANCE_UID = 0x00001000;
        public const uint DICOM_REQUESTED_SOP_INSTANCE_UID = 0x00001001;
        public const uint DICOM_EVENT_TYPE_ID = 0x00001002;
        public const uint DICOM_ATTRIBUTEIDENTIFIERLIST = 0x00001005;
        public const uint DICOM_ACTION_TYPE_ID = 0x00001008;
        public const uint DICOM_NUMBER_OF_REMAINING_SUB_OPERATIONS = 0x00001020;
        public const uint DICOM_NUMBER_OF_COMPLETED_SUB_OPERATIONS = 0x00001021;
        public const uint DICOM_NUMBER_OF_FAILED_SUB_OPERATIONS = 0x00001022;
        public const uint DICOM_NUMBER_OF_WARNING_SUB_OPERATIONS = 0x00001023;
        public const uint DICOM_QUERY_RETRIEVE_LEVEL = 0x00080052;
        public const uint DICOM_FAILED_SOP_INSTANCE_UID_LIST = 0x00080058;

        // Command field values (PS3.7 annex E).
        public const ushort DICOM_C_STORE_RQ = 0x0001;
        public const ushort DICOM_C_FIND_RQ = 0x0020;
        /// <summary>
        /// Same value as DICOM_C_FIND_RQ, under a second name.
        /// </summary>
        public const ushort DICOM_C_FIND_RQ_FIELD = 0x0020;
        public const ushort DICOM_C_MOVE_RQ = 0x0021;
        public const ushort DICOM_C_ECHO_RQ = 0x0030;
        public const ushort DICOM_N_EVENT_REPORT_RQ = 0x0100;
        /// <summary>
        /// Each response value is its request value with the top bit 0x8000 set; for example,
        /// 0x0100 becomes 0x8100.
        /// </summary>
        public const ushort DICOM_N_EVENT_REPORT_RSP = 0x8100;
        public const ushort DICOM_N_GET_RQ = 0x0110;
        public const ushort DICOM_N_GET_RSP = 0x8110;
        public const ushort DICOM_N_SET_RQ = 0x0120;
        public const ushort DICOM_N_SET_RSP = 0x8120;
        public const ushort DICOM_N_ACTION_RQ = 0x0130;
        public const ushort DICOM_N_ACTION_RSP = 0x8130;
        public const ushort DICOM_N_CREATE_RQ = 0x0140;
        public const ushort DICOM_N_CREATE_RSP = 0x8140;
        public const ushort DICOM_N_DELETE_RQ = 0x0150;
        public const ushort DICOM_N_DELETE_RSP = 0x8150;
        public const ushort DICOM_C_CANCEL_RQ_FIELD = 0x0FFF;

        // Representations given when a command element is set: the in-memory representation of
        // the value, and the DICOM representation left to the dictionary (-1).
        public const int DICOM_VR_US = 3;
        public const int DICOM_VR_AT = 7;
        public const int DICOM_VR_UI = 15;
        public const int DICOM_MULTIPLICITY_SINGLE = -1;
        #endregion
    }
}
