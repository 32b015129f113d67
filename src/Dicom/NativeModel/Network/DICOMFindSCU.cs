using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Tag = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    #region Usings
    #endregion // Usings

    /// <summary>This class realizes the service Find SCU according to the DICOM Standard. </summary>
    public class DICOMFindSCU : DICOMNativeBase, ICancelDataQueryEvaluate, IIntermediateQueryResult, IDataQueryEvaluate, IDICOMQueryModels
    {
        #region private constants
        private const String DICOM_QUERY_RETRIEVE_LEVEL_PATIENT = "PATIENT";
		private const String DICOM_QUERY_RETRIEVE_LEVEL_STUDY = "STUDY";
		private const String DICOM_QUERY_RETRIEVE_LEVEL_SERIES = "SERIES";
		private const String DICOM_QUERY_RETRIEVE_LEVEL_IMAGE = "IMAGE";

        private const String PATIENT_ROOT_FIND_SOP_CLASS_UID = "1.2.840.10008.5.1.4.1.2.1.1";
        private const String STUDY_ROOT_FIND_SOP_CLASS_UID = "1.2.840.10008.5.1.4.1.2.2.1";
        private const String PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID = "1.2.840.10008.5.1.4.1.2.3.1";
        private const String IMPLICIT_VR_LITTLE_ENDIAN_UID = "1.2.840.10008.1.2";

        private const uint TAG_AFFECTED_SOP_CLASS_UID = 0x00000002;
        private const uint TAG_COMMAND_FIELD = 0x00000100;
        private const uint TAG_MESSAGE_ID = 0x00000110;
        private const uint TAG_MESSAGE_ID_BEING_RESPONDED_TO = 0x00000120;
        private const uint TAG_PRIORITY = 0x00000700;
        private const uint TAG_COMMAND_DATA_SET_TYPE = 0x00000800;
        private const uint TAG_QUERY_RETRIEVE_LEVEL = 0x00080052;

        private const ushort COMMAND_C_FIND_RQ = 0x0020;
        private const ushort COMMAND_C_FIND_RSP = 0x8020;
        private const ushort COMMAND_C_CANCEL_RQ = 0x0FFF;
        private const ushort DATA_SET_TYPE_NULL = 0x0101;
        private const ushort DATA_SET_TYPE_NOT_NULL = 0x0102;

        private const int DICOM_REPRESENTATION_SEQUENCE = 17;
        private const int MULTIPLICITY_ONE = 20;
        private const int MANDATORINESS_TYPE1 = 0;
        private const int MANDATORINESS_TYPE2 = 2;
        private const int SESSION_EXTERNALLY_READ = 101;

        private const String AUDIT_EVENT_TYPE = "IHEYr4";
        private const String AUDIT_DICOM_QUERY_OBJECT = "DicomQueryObject";
        private const String AUDIT_RECORD_DEFAULTS = "AuditRecordDefaults";
        private const uint AUDIT_PARTICIPANT_OBJECT_ID = 0x30016004;
        private const uint AUDIT_ACTIVE_PARTICIPANT = 0x30016005;
        private const uint AUDIT_QUERY_OBJECT_TYPE_QUALIFIER = 0x30016006;
        private const uint AUDIT_SOURCE_ID = 0x30016038;
        private const uint AUDIT_PARTICIPANT_OBJECT = 0x30016047;
        private const uint AUDIT_PARTICIPANT_OBJECT_QUERY = 0x30016059;
        private const uint AUDIT_PARTICIPANT_OBJECT_TYPE_CODE_ROLE = 0x3001605A;
        private const int AUDIT_PARTICIPANT_ROLE_ID = 0;

        #endregion

        /// <summary> DICOM pending status code indicates that at least one matching find is possible. See chapter "2.1.3
        /// Status Values in DICOM Find and Move Response Messages" on page 30 of DICOM PS 3.7 2004 </summary>
        protected const ushort DICOM_PENDING_STATUS_WARNING_CODE = 65281;

        /// <summary>
        /// The C-FIND request command, built once and reused for each query.
        /// </summary>
        private IDataObject findCommand;

        protected internal IDataQuery dataQuery;

        protected internal String objectType;

        protected internal String findObjectType;

        protected internal IList domain;

        private bool cancelling;
        private bool cancelRequestAlreadySent;

        protected internal bool intermediateQueryResultMode = false;

        private bool supportsPatientRootModel;
        private bool supportsStudyRootModel;
        private bool supportsPatientStudyRootModel;
        protected internal String rootSOPClassUID;
        /// <summary> To hold the CUID for audit record The Audit record encapsulates the CUID and the encoded query object being sent :this information is held in the 2 attributes below </summary>
        private String cuidForAuditRecord;
        /// <summary> To hold the encoded query object being sent </summary>
        private String keysForAuditRecord;
        /// <summary> To hold the Transfer Syntax UID used</summary>
        private String syntaxUidforAuditRecord;
        ///<summary>To be used in the Audit Report: Requestor Attribute</summary>
        internal IDICOMAssociateDescriptor associateDescriptor;

        ///<summary>Flag that is set to true
        /// after the default audit context has been assigned to the audit trail component.
        /// </summary>
        private bool contextSet;
        ///<summary>The Audit Component object, created for this instance</summary>
        private IAuditTrail auditTrailComponent;
        ///<summary>Flag for efficiency to not record audit records if the component is off-line</summary>
        internal bool logAuditRecords;

        public DICOMFindSCU() : base()
        {
            this.callerLogEvent = LogEvent.dicomFindSCU;
        }

        public virtual bool IsPatientRootModelActive
        {
            get
            {
                // Audit settings and the audit component are refreshed only in this getter.
                // SendQuery reads it only when debug logging is on, and DetermineObjectType
                // reaches the study-root getter instead, so logAuditRecords may still be false
                // when CreateFindData checks it.
                logAuditRecords = AuditTrailUtil.IsAuditEnabled;
                if (logAuditRecords)
                {
                    auditTrailComponent = AuditTrailUtil.CreateAuditTrailComponent();
                }
                // The model is determined lazily from the accepted presentation contexts and then
                // cached until it is set again.
                if (rootSOPClassUID == null)
                {
                    DetermineRootSOPClassUID();
                }					
                
                return rootSOPClassUID.Equals(PATIENT_ROOT_FIND_SOP_CLASS_UID);				
            }
        }

        public virtual bool IsStudyRootModelActive
        {
            get
            {
                if (rootSOPClassUID == null)
                {
                    DetermineRootSOPClassUID();
                }				
                
                return rootSOPClassUID.Equals(STUDY_ROOT_FIND_SOP_CLASS_UID);					
            }
        }

        public virtual bool IsPatientStudyOnlyModelActive
        {
            get
            {
                if (rootSOPClassUID == null)
                {
                    DetermineRootSOPClassUID();
                }

                return rootSOPClassUID.Equals(PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID);
            }
        }

        public virtual String ActiveRootModel
        {
            set
            {
                //the study root model is preferred over the patient root model when it is supported
                if (value.Equals(PATIENT_ROOT_FIND_SOP_CLASS_UID) && supportsStudyRootModel)
                {
                    rootSOPClassUID = STUDY_ROOT_FIND_SOP_CLASS_UID;
                }
                else if (value.Equals(PATIENT_ROOT_FIND_SOP_CLASS_UID) && supportsPatientRootModel)
                {
                    rootSOPClassUID = PATIENT_ROOT_FIND_SOP_CLASS_UID;
                }
                else if (value.Equals(STUDY_ROOT_FIND_SOP_CLASS_UID) && supportsStudyRootModel)
                {
                    rootSOPClassUID = STUDY_ROOT_FIND_SOP_CLASS_UID;
                }
                else if (value.Equals(PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID) && supportsPatientStudyRootModel)
                {
                    rootSOPClassUID = PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID;
                }
                else
                {
                    Log.LogWarning(LogEvent.dicomFindSCU, "Can not set the QueryRootModel to " + value);
                }
            }
        }

        #region IDataQueryEvaluate

        /// <seealso> Public.Interfaces.DataAccess.Query.IDataQueryEvaluate#evaluate </seealso>
        public virtual IList Evaluate(IDataQuery newDataQuery)
        {
            return EvaluateRestrictedDomain(newDataQuery, null);
        }
        #endregion

        #region protected Methods

        protected internal virtual void DetermineObjectType()
        {
            // With no parent the query starts at the top level of the active model: STUDY for
            // study root, otherwise PATIENT.
            if (domain == null || domain.Count == 0)
            {
                if (IsStudyRootModelActive)
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_STUDY;
                }
                else
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_PATIENT;
                }
            }
            else
            {
                // The parent type decides the level one step below it. For example a parent of
                // type ending in STUDY gives SERIES. Only domain[0] is looked at here;
                // ProcessQueryResult rejects more than one element.
                IDataObject dataObject = (IDataObject) domain[0];
                objectType = dataObject.Type.ToUpper(CultureInfo.InvariantCulture);
                if (objectType.EndsWith(DICOM_QUERY_RETRIEVE_LEVEL_PATIENT))
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_STUDY;
                }
                else if (objectType.EndsWith(DICOM_QUERY_RETRIEVE_LEVEL_STUDY))
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_SERIES;
                }
                else if (objectType.EndsWith(DICOM_QUERY_RETRIEVE_LEVEL_SERIES))
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_IMAGE;
                }
                else if (objectType.EndsWith(DICOM_QUERY_RETRIEVE_LEVEL_IMAGE))
                {
                    String exceptionMessageText = "Can't go below Image";
                    ThrowNotPresentException(null, exceptionMessageText, null);
                }
                else if (IsStudyRootModelActive)
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_STUDY;
                }
                else
                {
                    objectType = DICOM_QUERY_RETRIEVE_LEVEL_PATIENT;
                }
            }

            if (LogEvent.dicomFindSCU.isOn)
            {
                StringBuilder logSB = new StringBuilder();
                logSB.Append(dataQuery);
                logSB.Append("ObjectType: ");
                logSB.Append(objectType);
                logSB.Append(SystemConstants.eol);
                logSB.Append("Connection: ");
                logSB.Append(this);
                logSB.Append(SystemConstants.eol);
                logSB.Append("Domain: ");
                logSB.Append(domain);
                Log.LogDebug(LogEvent.dicomFindSCU, logSB.ToString());
            }

            if (!dictionary.HasObjectTypeDefinition(objectType))
            {
                StringBuilder message = new StringBuilder();
                message.Append("Object type ");
                message.Append(objectType);
                message.Append(" is unknown in the DICOMFindSCU repository.");
                ThrowNotPresentException(null, message.ToString(), null);
            }

            // The Patient/Study-only model has no series or image levels, so queries of other
            // types are rejected before anything is sent.
            if (rootSOPClassUID.Equals(PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID))
            {
                String query = dataQuery.ObjectType.ToUpper(CultureInfo.InvariantCulture);
                // only the patient and study levels are valid for the Patient/Study-only model
                if ((!query.EndsWith(DICOM_QUERY_RETRIEVE_LEVEL_PATIENT)) && (!query.EndsWith(DICOM_QUERY_RETRIEVE_LEVEL_STUDY)))
                {
                    ThrowNotPresentException(null, "Object type " + query +
                        " unknown in DICOMFindSCU Patient/Study-only repository", null);
                }
            }
        }

        public virtual IList EvaluateRestrictedDomain(
            IDataQuery newDataQuery,
            IList newDomain)
        {
            // Fields from any earlier query are replaced before the level is derived.
            // DetermineObjectType reads dataQuery and domain, so this order matters.
            dataQuery = newDataQuery;
            domain = newDomain;
            objectType = null;
            findObjectType = null;
            DetermineObjectType();

            try
            {
                /* send query */
                SendQuery();
            }
            catch (NotPresentException e)
            {
                ThrowNotPresentException(e, "Parameter 'dataQuery' does not contain correct information", null);
            }
            // pass on I/O failures unchanged
            catch (IOException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowNotPresentException(e, "Improper send operation of connection.", null);
            }

            // received query results are accessible ONLY via getIntermediateQueryResult()
            if (intermediateQueryResultMode)
            {
                /* Client is not interested in return value */
                return null;
            }

            /* keep result sorted */
            OrderedCollection dataObjectList = new OrderedCollection();

            try
            {
                /* collect query results */
                IHierarchicalDataObject hierarchicalDataObject;
                // Reads until the final non-pending response. That response returns null after
                // Reset has run.
                while ((hierarchicalDataObject = ReceiveQueryResult()) != null)
                {
                    dataObjectList.Add(hierarchicalDataObject);
                }
            }
            catch (DICOMPeerException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowNotPresentException(e, "Improper receive operation of connection.", null);
            }

            // sending result, which is an IDataObject list
            return dataObjectList;
        }

        /// <seealso> Public.Interfaces.DataAccess.Query.IIntermediateQueryResult#GetNextIntermediateQueryResult </seealso>

        public virtual IHierarchicalDataObject NextIntermediateQueryResult
        {
            get
            {
                /* check state */
                if (scuState == SCU_STATE_IDLE)
                {
                    return null;
                }

                /* receive one query result */
                try
                {
                    return ReceiveQueryResult();
                }
                catch (DICOMPeerException)
                {
                    // This is expected to be caught in GetQueries where this method is called
                    // to request more data.  But catch and rethrow here anyway for clarity.
                    throw;
                }
                catch (Exception e)
                {
                    ThrowFailException(e, "Error occured during GetNextIntermediateQueryResult().", null);
                    // Only reached if ThrowFailException returns; this line satisfies the
                    // compiler's return-value requirement.
                    return null;
                }
            }
        }
        #endregion

        #region Public Methods

        /// <seealso> Public.Interfaces.DataAccess.Query.IIntermediateQueryResult#SetIntermediateQueryResultMode </seealso>
        public virtual void SetIntermediateQueryResultMode()
        {
            intermediateQueryResultMode = true;
        }

        #region CancelDataQueryEvaluate Members

        /// <seealso> Public.Interfaces.DataAccess.Query.ICancelDataQueryEvaluate#CancelDataQueryEvaluate </seealso>
        public virtual void CancelDataQueryEvaluate()
        {
            // ignore non-valid requests
            if (scuState == SCU_STATE_IDLE || cancelling || findCommand == null)
            {
                if (LogEvent.dicomFindSCU.isOn)
                {
                    String logmessage = "No current evaluate operation in progress to cancel";
                    Log.LogInfo(LogEvent.dicomFindSCU, logmessage);
                }
                return;
            }

            // Setting the flag before writing stops a second concurrent cancel from passing the
            // guard above.
            cancelling = true;

            if (scuState == SCU_STATE_SENDING_REQUEST
                || scuState == SCU_STATE_WAIT_FOR_RESPONSE
                || scuState == SCU_STATE_RECEIVING_RESPONSE)
            {
                // The flag is set before WriteCancelRequest, so a write failure still counts as
                // sent and is not retried.
                if (!cancelRequestAlreadySent)
                {
                    /* send cancel request to SCP */
                    cancelRequestAlreadySent = true;
                    WriteCancelRequest();
                }
            }
        }

        #endregion

        /// <summary>  Resets all local instance variables of the 
        /// DICOMFindSCU. This method
        /// is called after receiving the last result or by canceling a 
        /// query.
        /// 
        /// </summary>
        /// <seealso> Public.Interfaces.DataAccess.Query.Interface#reset </seealso>
        protected override void Reset()
        {
            base.Reset();

            if (LogEvent.dicomFindSCU.isOn)
            {
                Log.LogDebug(LogEvent.dicomFindSCU, "reset()");
            }

            // Clears per-query state only. The cached command object findCommand, rootSOPClassUID and the
            // sequence number survive, so later queries keep counting message ids.
            dataQuery = null;
            domain = null;
            objectType = null;
            findObjectType = null;
            cancelling = false;
            cancelRequestAlreadySent = false;
        }

        /// <summary>  Sends the query using network values defined in datum
        /// </summary>
        protected internal virtual void SendQuery()
        {
            if (LogEvent.dicomFindSCU.isOn)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Sending the C-Find Request using ");
                if (IsPatientRootModelActive)
                {
                    sb.Append("PATIENT ROOT MODEL.");
                }
                else if (IsStudyRootModelActive)
                {
                    sb.Append("STUDY ROOT MODEL.");
                }
                else
                {
                    sb.Append("PATIENT STUDY ONLY ROOT MODEL.");
                }
                sb.Append("\n");
                sb.Append("Query being sent is " + dataQuery.ToString());
                Log.LogInfo(LogEvent.dicomFindSCU, sb.ToString());
            }

            // Locking on the connection keeps the command and its data set adjacent on the wire.
            // WriteCancelRequest locks on the same object.
            lock (connection)
            {
                scuState = SCU_STATE_SENDING_REQUEST;

                CreateFindCommand();
                CreateFindData();

                // Results are typed after the request data set, because ProcessQueryResult builds
                // each result object from findObjectType.
                findObjectType = requestData.Type;

                /* send FIND command and data */
                WriteDataObject(findCommand, REQUEST_COMMAND);

                WriteDataObject(requestData, REQUEST_DATA);
                // From here on a cancel will send C-FIND-CANCEL instead of only raising the flag.
                scuState = SCU_STATE_WAIT_FOR_RESPONSE;
            }
        }

        /// <summary>  Receives and returns one IDataObject that is a 
        /// result to the query
        /// </summary>
        protected internal virtual IHierarchicalDataObject ReceiveQueryResult()
        {
            // Kept so the retry after a mismatching message id reads the response with the same
            // object type the request was sent with.
            String method_findObjectType = findObjectType;  // to restore findObjectType after a mismatching response

            if (LogEvent.dicomFindSCU.isOn)
            {
                Log.LogInfo(LogEvent.dicomFindSCU, "receiveQueryResult()");
            }
            /* return null if the query is finished or canceled, and when the client
            * does not want to receive any other query result.
            */
            if (cancelling && !cancelRequestAlreadySent)
            {
                /* send cancel request if not already received final response */
                WriteCancelRequest();
                cancelRequestAlreadySent = true;
            }
            scuState = SCU_STATE_RECEIVING_RESPONSE;
            responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);

            try
            {
                ReadDataObject((IDataObjectModify)responseCommand, RESPONSE_COMMAND);
                IsValidFindResponse();
            }
            catch (DICOMException ex)
            {
                String exceptionMessage = ex.Message;
                // Only a message id mismatch gets one retry: the response is dropped and one more
                // command is read. Any other DICOMException, or a second mismatch, propagates to
                // the caller.
                if (exceptionMessage.Contains("DICOM_MESSAGE_ID_BEING_RESPONDED_TO"))
                {
                    // a response with a mismatching message id is skipped once and the next response is read
                    scuState = SCU_STATE_RECEIVING_RESPONSE;
                    findObjectType = method_findObjectType;
                    responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker); // new object
                    ReadDataObject((IDataObjectModify)responseCommand, RESPONSE_COMMAND);
                    IsValidFindResponse();
                }
                else
                {
                    throw;
                }
            }

            IStatusLogging responseStatus = this as IStatusLogging;
            // A pending status is the only case that carries a data set. Every other status ends
            // the query, so control falls through to status reporting and Reset.
            if (DICOMStatusHandling.DicomStatusClassIsPending(responseCommand, responseStatus))
            {
                /* read result data */
                IDataObject responseData = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);
                ReadDataObject((IDataObjectModify)responseData, RESPONSE_DATA);

                /* convert IDataObject to IHierarchicalDataObject */
                IHierarchicalDataObject result = ProcessQueryResult(responseData);
                if (LogEvent.dicomFindSCU.isOn)
                {
                    Log.LogDebug(LogEvent.dicomFindSCU, "Query result: " + result);
                }
                return result;
            }

            /* make sure any waiting threads in the cancellation process are waken up */
            if (cancelRequestAlreadySent)
            {
                lock (this)
                {
                    Monitor.PulseAll(this);
                }
            }

            /* will return null since result data are no longer available */
            try
            {
                /* check status and throw an Exception if not successful */
                DICOMStatusHandling.DicomReportStatus(this, cancelling, responseCommand,
                    true, true, true, false);

                /* should not come here; if everything goes well, we have exited earlier */
            }
            catch (DICOMPeerException e)
            {
                // The peer error code is written to the session table before rethrowing, so the
                // failure can be seen outside this call.
                ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCU((ushort)e.SubErrorCode, sessionStoreID, SESSION_EXTERNALLY_READ);
                throw;
            }
            finally
            {
                if (responseStatus != null)
                {
                    responseStatus.LogStatus(DICOM_PENDING_STATUS_WARNING_CODE);
                }

                // Reset runs in finally, so the state returns to idle and the cancel flags clear
                // even when the final status throws.
                Reset();
            }

            return null;
        }

        private IHierarchicalDataObject ProcessQueryResult(IDataObject responseData)
        {
            // A pending response with an empty data set is treated as a protocol violation.
            if (responseData.NumberOfAttributes <= 0)
            {
                ThrowFailException(null, "The FIND Response DataSet does not contain any attributes hence its a DICOM violation", null);
                return null;
            }

            // create result data object
            IPersistentDataObject result = (IPersistentDataObject)DICOMNativeBase.scuBroker.CreateInstance("IPersistentDataObject");
            ((IPkgDataObject)result).Init(findObjectType, dictionary);

            IDataObjectAttributeModify resultAttributes = (IDataObjectAttributeModify)result;

            IDataObjectTypeDefinition objectTypeDefinitions = dictionary.GetObjectTypeDefinition(findObjectType);
            IList attributeDefinitions = objectTypeDefinitions.AttributeDefinitions;
            int attributeDefinitionsSize = attributeDefinitions.Count;
            for (int attributeDefinitionNumber = 0;
                  attributeDefinitionNumber < attributeDefinitionsSize;
                  attributeDefinitionNumber++)
            {
                IDataAttributeDefinition attributeDefinition =
                    (IDataAttributeDefinition)attributeDefinitions[attributeDefinitionNumber];
                uint tag = attributeDefinition.Tag;
                // Only queryable attributes are copied into the result. A missing type 1 or 2
                // attribute is only logged and does not fail the result.
                if (objectTypeDefinitions.GetQueryable(tag))
                {
                    /* query result contains attribute value? */
                    if (responseData.HasAttribute(tag))
                    {
                        resultAttributes.SetAttributeValue(tag, -1, -1,
                            responseData.GetAttributeValue(tag));
                    }
                    else
                    {
                        /* check mandatoriness but ignore result */
                        int mandatoriness = objectTypeDefinitions.GetMandatoriness(tag);

                        if ((mandatoriness == MANDATORINESS_TYPE1) || (mandatoriness == MANDATORINESS_TYPE2))
                        {
                            if (LogEvent.dicomFindSCU.isOn)
                            {
                                String logmessage = Tag.ToString(tag) + " (type " + MandatorinessStrings.dataTypeStrings[mandatoriness] +
                                    ") " + DAIDictionaryUtil.GetTagName(tag, dictionary) + " not present in query result";
                                Log.LogInfo(LogEvent.dicomFindSCU, logmessage);
                            }
                        }
                    }
                }
                /* unqueryable attribute other than the query retrieve level in query result? */
                else if (LogEvent.dicomFindSCU.isOn && tag != TAG_QUERY_RETRIEVE_LEVEL)
                {
                    /* ignore with debug log */
                    String logmessage = "Skipping " + DAIDictionaryUtil.GetTagName(tag, dictionary);
                    Log.LogDebug(LogEvent.dicomFindSCU, logmessage);
                }
            }

            /* no offset parameter available, so assume the parent is kept in the domain at index 0 */

            if (domain != null)
            {
                int domainSize = domain.Count;

                // A single domain element becomes the parent of the result. An empty domain or a
                // null element leaves the result without a parent.
                if (domainSize == 1)
                {
                    IHierarchicalDataObject parent = (IHierarchicalDataObject)domain[0];
                    if (parent != null)
                    {
                        /* the result is attached to the parent that was passed in the domain */
                        ((IHierarchicalDataObjectModify)result).Parent = parent;
                    }
                }
                else if (domainSize > 1)
                {
                    ThrowNotPresentException(null, "Unexpected domain, only one element expected", domain.ToString());
                }
            }

            // now (re)create the ROID as maybe one or more unique keys were retrieved..
            String queryObjectID = GetROID(result);

            /* set ROID in result object, it may have been deleted */
            ((IPersistentDataObjectInit)result).ROID = queryObjectID;

            return result;
        }

        /// <summary> To determine which model is supported by device pair(Used to look up matching PresentationContextDescription)
        /// During Image Query, we need to determine which Query/retrieve model is supported by 
        /// the Service Provider
        /// This Determination has to happen before the Query opcode is written as it determines the AbstractSyntax of the Presentation Context, 
        /// This should be called after we get hold of the AssociateDescriptor to know what kind of a proxy we can talk to
        /// for a specified Service type
        /// </summary>
        protected internal virtual void DetermineRootSOPClassUID()
        {
            // Needs an associated connection. Only presentation contexts the peer accepted count
            // toward the supported models.
            IDICOMAssociateDescriptor associateDescriptor = ((IDICOMAssociate)connection).AssociateDescriptor;
            IPresentationContext[] pcDescriptions = associateDescriptor.PresentationContexts;
            // flags for the three query retrieve models
            supportsPatientRootModel = false;
            supportsStudyRootModel = false;
            supportsPatientStudyRootModel = false;
            for (int i = 0; i < pcDescriptions.Length; i++)
            {
                if (((PresentationContext)pcDescriptions[i]).IsAccepted)
                {
                    String abstractSyntax = ((PresentationContext)pcDescriptions[i]).AbstractSyntax;
                    if (abstractSyntax.Equals(PATIENT_ROOT_FIND_SOP_CLASS_UID))
                    {
                        supportsPatientRootModel = true;
                    }
                    else if (abstractSyntax.Equals(STUDY_ROOT_FIND_SOP_CLASS_UID))
                    {
                        supportsStudyRootModel = true;
                    }
                    else if (abstractSyntax.Equals(PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID))
                    {
                        supportsPatientStudyRootModel = true;
                    }
                }
            }
            // the study root model has the highest priority, then patient root, then patient/study only
            if (supportsStudyRootModel)
            {
                rootSOPClassUID = STUDY_ROOT_FIND_SOP_CLASS_UID;
            }
            else if (supportsPatientRootModel)
            {
                rootSOPClassUID = PATIENT_ROOT_FIND_SOP_CLASS_UID;
            }
            else if (supportsPatientStudyRootModel)
            {
                rootSOPClassUID = PATIENT_STUDY_ONLY_FIND_SOP_CLASS_UID;
            }
            else
            {
                rootSOPClassUID = null;
                String exceptionMessage = "No query model defined.";
                ThrowFailException(null, exceptionMessage, null);
            }
        }

        private void CreateFindCommand()
        {
            /* only create on first FIND */
            if (findCommand == null)
            {
                findCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);
                IDataObjectWriteAccess rootA = (IDataObjectWriteAccess)findCommand;
                DataItemsFactoryUtil.SetIUInt16(rootA, TAG_COMMAND_FIELD, COMMAND_C_FIND_RQ);

                // write field value always independently from dataQuery to override
                // subclass value
                int priority = 0;
                if (dataQuery is IDICOMDataQuery)
                {
                    priority = ((IDICOMDataQuery)dataQuery).Priority;
                }
                DataItemsFactoryUtil.SetIUInt16(rootA, TAG_PRIORITY, (ushort)priority);

                DataItemsFactoryUtil.SetIUInt16(rootA, TAG_COMMAND_DATA_SET_TYPE, DATA_SET_TYPE_NOT_NULL);

                if (LogEvent.dicomFindSCU.isOn)
                {
                    Log.LogInfo(LogEvent.dicomFindSCU, "Created FIND command: " + findCommand);
                }
            }

            IDataObjectWriteAccess writeAccess = (IDataObjectWriteAccess)findCommand;

            // note that possible subclass value is overwritten
            DataItemsFactoryUtil.SetIString(writeAccess, TAG_AFFECTED_SOP_CLASS_UID, rootSOPClassUID);

            //this is to make sure that the CUID set in the variable is the one being sent..
            if (logAuditRecords)
            {
                cuidForAuditRecord = rootSOPClassUID;
            }
            // update sequence number
            sequenceNr++;
            DataItemsFactoryUtil.SetIUInt16(writeAccess, TAG_MESSAGE_ID, (ushort)sequenceNr);
        }

        /// <summary>  Creates the FIND request data set based on the first element of
        /// the domain. If the domain is null the expression of the query is 
        /// used. The method creates from it an IDataObject of the type as
        /// the query expression states.
        /// </summary>
        /// <seealso> DICOMFindSCU
        /// </seealso>
        protected internal virtual void CreateFindData()
        {
            IDataObject query = (IDataObject)dataQuery.Expression;
            String level = null;

            if (objectType.Equals(DICOM_QUERY_RETRIEVE_LEVEL_PATIENT))
            {
                level = DICOM_QUERY_RETRIEVE_LEVEL_PATIENT;
            }
            else if (objectType.Equals(DICOM_QUERY_RETRIEVE_LEVEL_STUDY))
            {
                level = DICOM_QUERY_RETRIEVE_LEVEL_STUDY;
            }
            else if (objectType.Equals(DICOM_QUERY_RETRIEVE_LEVEL_SERIES))
            {
                level = DICOM_QUERY_RETRIEVE_LEVEL_SERIES;
            }
            else if (objectType.Equals(DICOM_QUERY_RETRIEVE_LEVEL_IMAGE))
            {
                level = DICOM_QUERY_RETRIEVE_LEVEL_IMAGE;
            }
            else
            {
                String message = "Invalid ObjectType passed: " + objectType;
                ThrowNotPresentException(null, message, null);
            }

            // Picks the first object type of the root model whose name ends with the level string.
            // The order of that list therefore decides ties.
            IList objectTypes = ((IObjectMapping)dictionary).GetObjectTypesForSOP(rootSOPClassUID);
            String levelObjectType = null;

            int listSize = objectTypes.Count;
            for (int i = 0; i < listSize; i++)
            {
                IString iString = (IString)objectTypes[i];
                String value = iString.Value;
                if (value.EndsWith(level))
                {
                    levelObjectType = value;
                    break;
                }
            }

            if (levelObjectType == null)
            {
                ThrowNotPresentException(null, "ObjectType unknown for " + level, null);
            }

            requestData = DataItemsFactoryUtil.CreateDataObject(levelObjectType, dictionary, scuBroker);
            IDataObjectAttributeModify resultAttributes = (IDataObjectAttributeModify)requestData;

            IDataObject parent = null;
            if (domain != null && domain.Count > 0)
            {
                parent = (IDataObject)domain[0];
            }

            IDataObjectTypeDefinition objectTypeDefinitions = dictionary.GetObjectTypeDefinition(levelObjectType);
            IList attributeDefinitions = objectTypeDefinitions.AttributeDefinitions;
            int attributeDefinitionsSize = attributeDefinitions.Count;
            for (int attributeDefinitionNumber = 0;
                  attributeDefinitionNumber < attributeDefinitionsSize;
                  attributeDefinitionNumber++)
            {
                IDataAttributeDefinition attributeDefinition =
                    (IDataAttributeDefinition)attributeDefinitions[attributeDefinitionNumber];
                uint tag = attributeDefinition.Tag;
                if (objectTypeDefinitions.GetQueryable(tag))
                {
                    /* search values in parent and query */
                    IDataAttributeValue value = null;
                    // A value from the parent takes precedence over the query expression, so the
                    // parent's unique keys constrain the child query.
                    if (parent != null && parent.HasAttribute(tag))
                    {
                        value = parent.GetAttributeValue(tag);
                    }
                    else if (query.HasAttribute(tag))
                    {
                        value = query.GetAttributeValue(tag);
                    }

                    /* complete expression */
                    if (value != null)
                    {
                        resultAttributes.SetAttributeValue(tag, -1, -1, value);
                    }
                    else if (attributeDefinition.DICOMRepresentation == DICOM_REPRESENTATION_SEQUENCE)
                    {
                        /* empty sequence */
                        IDataObject[] dataObject = new IDataObject[] { DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker) };
                        ((IDataObjectWriteAccess)resultAttributes).SetDataObject(tag, MULTIPLICITY_ONE, -1, dataObject);
                    }
                    else
                    {
                        /* assure unique key from above level is always present in query rq */
                        if (((IList)HierarchicalCacheConstants.keysForLevel).Contains(tag) && parent != null && parent.HasAttribute(tag))
                        {
                            Log.LogNonRecoverableError(LogEvent.dicomFindSCU, "The Unique Key attribute " + 
                                tag + " for the level above the current Query/Retrieve level: " + level + "is null");
                            throw new FailException("The Unique Key attribute " + tag +
                                " for the level above the current Query/Retrieve level: " + level + "is null");
                        }

                        /* add requirement for attribute value */
                        resultAttributes.SetAttributeNoValue(tag, -1, -1);
                    }
                }
                /* unqueryable attribute other than the query retrieve level? */
                else if (tag != TAG_QUERY_RETRIEVE_LEVEL)
                {
                    resultAttributes.SetAttributeNoValue(tag, -1, -1);
                }
            }

            // set Query Retrieve Level for the configured device (not a SOP common)!
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)resultAttributes, TAG_QUERY_RETRIEVE_LEVEL, level);

            if (logAuditRecords)
            {
                //this is to ensure that the most recent object is used to record the AuditRecords
                associateDescriptor = ((IDICOMAssociate)connection).AssociateDescriptor;
                keysForAuditRecord = "";
                MemoryStream queryStream = new MemoryStream();
                DICOMDataObjectOutputStream ddos = new DICOMDataObjectOutputStream(new StreamToByteOutputStreamConverter(queryStream), dictionary);
                //the request data set is encoded with the transfer syntax of the read connection
                //if available; the same transfer syntax is recorded in the Audit record
                IDICOMTransferSyntax myTransferSyntax = null;
                if (readConnection is IConfigDICOMTransferSyntax)
                {
                    myTransferSyntax = ((IConfigDICOMTransferSyntax)readConnection).TransferSyntax;
                }
                else
                {
                    myTransferSyntax = new DICOMTransferSyntax();
                    myTransferSyntax.InitFromUID(IMPLICIT_VR_LITTLE_ENDIAN_UID);

                }
                ddos.TransferSyntax = myTransferSyntax;
                ddos.WriteDataObject(requestData);
                byte[] queryObject = queryStream.ToArray();
                if (LogEvent.auditTrail.IsOn)
                {
                    StringBuilder sb = new StringBuilder(queryObject.Length);
                    foreach (byte b in queryObject)
                    {
                        sb.Append(b.ToString("X2"));
                        sb.Append(" ");
                    }
                    Log.LogInfo(LogEvent.auditTrail, "C-FIND DataSet Received is: " + sb.ToString().Trim());
                }
                // The record carries the encoded data set as Base64 together with its transfer
                // syntax UID and the SOP class from CreateFindCommand.
                keysForAuditRecord = Convert.ToBase64String(queryObject);
                syntaxUidforAuditRecord = myTransferSyntax.TransferSyntaxUID;
                queryStream.Close();
                queryStream.Dispose();
                //setting the one time metdata required for constructing audit record..
                if (!contextSet)
                {
                    auditTrailComponent.Context = (IDataObjectReadAccess)CreateDefaultObject();
                    contextSet = true;
                }
                AuditTrailUtil.Audit(auditTrailComponent, (IDataObjectReadAccess)ConstructAuditRecord());
            }

        }

        private void WriteCancelRequest()
        {
            try
            {
                /* create C-FIND-CANCEL request object */
                IDataObject request = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);
                IDataObjectWriteAccess rootCCanReq = (IDataObjectWriteAccess)request;

                DataItemsFactoryUtil.SetIUInt16(rootCCanReq, TAG_COMMAND_FIELD, COMMAND_C_CANCEL_RQ);

                /* the message id being responded to refers to the message id of the FIND request */
                ushort messageId = DAIUtil.GetUInt16Value(findCommand, TAG_MESSAGE_ID);
                DataItemsFactoryUtil.SetIUInt16(rootCCanReq, TAG_MESSAGE_ID_BEING_RESPONDED_TO, messageId);
                DataItemsFactoryUtil.SetIUInt16(rootCCanReq, TAG_COMMAND_DATA_SET_TYPE, DATA_SET_TYPE_NULL);

                /* sync on connection, that is, the send behavior of the DICOM connection is
                * exclusive also for this push operation
                */
                lock (connection)
                {
                    WriteDataObject(request, CANCEL_REQUEST);
                }
            }
            catch (NotPresentException e)
            {
                ThrowIOException(e, "Failed to make cancel request", null);
            }
        }

        protected internal virtual String GetROID(IPersistentDataObject persistentDataObject)
        {
            // The ROID layout depends on whether study root is active, so results taken under
            // different models get different ROIDs.
            String query = DICOMROIDConvert.GetROID(persistentDataObject, IsStudyRootModelActive);
            if (query == null)
            {
                ThrowNotPresentException(null, "Could not compose ROID", persistentDataObject.ToString());
            }
            return query;
        }

        private void IsValidFindResponse()
        {
            /* check if command field is ok */
            ushort commandField = DAIUtil.GetUInt16Value(responseCommand, TAG_COMMAND_FIELD);
            if (commandField != COMMAND_C_FIND_RSP)
            {
                // The command field value is shown in decimal even though it is prefixed with 0x.
                ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD",
                    "[0x" + commandField + "]");

            }

            String sopClassUID = DAIUtil.GetStringValue(findCommand, TAG_AFFECTED_SOP_CLASS_UID);
            if (sopClassUID == null)
            {
                //the sop class is not set in the request command
                ThrowIOException(null, "C-FIND Request Holds no DICOM_AFFECTED_SOP_CLASS_UID.", null);
            }

            String responseSopClassUID =
                DAIUtil.GetStringValue(responseCommand, TAG_AFFECTED_SOP_CLASS_UID);
            // A response that omits the affected SOP class UID is accepted. Only a differing value
            // is rejected.
            if (responseSopClassUID != null && !sopClassUID.Equals(responseSopClassUID))
            {
                //the sop class of the response differs from the one of the request
                ThrowIOException(null, "Holds invalid DICOM_AFFECTED_SOP_CLASS_UID",
                    responseSopClassUID + " expected: " + sopClassUID);
            }

            ushort messageId = DAIUtil.GetUInt16Value(findCommand, TAG_MESSAGE_ID);
            ushort messageIdBeingRespondedTo = DAIUtil.GetUInt16Value(responseCommand,
                TAG_MESSAGE_ID_BEING_RESPONDED_TO);
            // The response must answer the current request's message id. The exception text names
            // the tag, and ReceiveQueryResult matches on that name to retry once.
            if (messageId != messageIdBeingRespondedTo)
            {
                ThrowIOException(null, "Holds invalid " +
                "DICOM_MESSAGE_ID_BEING_RESPONDED_TO", "[0x" + messageIdBeingRespondedTo +
                "] expected: [0x" + messageId + "]");
            }
            ushort commandDataSetType = DAIUtil.GetUInt16Value(responseCommand, TAG_COMMAND_DATA_SET_TYPE);
            bool isPending = DICOMStatusHandling.DicomStatusClassIsPending(responseCommand);
            // check whether data set presence and isPending are in accord
            if ((commandDataSetType != DATA_SET_TYPE_NULL && !isPending) ||
                (commandDataSetType == DATA_SET_TYPE_NULL && isPending != false))
            {
                ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE",
                    "[0x" + commandDataSetType + "], because isPending is " + isPending);
            }

        }

        private IDataObject ConstructAuditRecord()
        {
            IDataObject auditMessageEventIdentification = AuditTrailUtil.CreateAuditDataObject(AUDIT_EVENT_TYPE);
            IDataObject participantObject = AuditTrailUtil.CreateAuditDataObject(AUDIT_DICOM_QUERY_OBJECT);
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)participantObject, AUDIT_PARTICIPANT_OBJECT_ID, keysForAuditRecord);
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)participantObject, AUDIT_PARTICIPANT_OBJECT_QUERY, syntaxUidforAuditRecord);
            DataItemsFactoryUtil.SetIStringArray((IDataObjectWriteAccess)participantObject, AUDIT_QUERY_OBJECT_TYPE_QUALIFIER, 
                new String[] { cuidForAuditRecord });
            DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess)participantObject, AUDIT_PARTICIPANT_OBJECT_TYPE_CODE_ROLE,
                AUDIT_PARTICIPANT_ROLE_ID);
            DataItemsFactoryUtil.SetIDataObject((IDataObjectWriteAccess)auditMessageEventIdentification, AUDIT_PARTICIPANT_OBJECT, participantObject);
            return auditMessageEventIdentification;
        }

        private IDataObject CreateDefaultObject()
        {
            IDataObject defaultruleObject = AuditTrailUtil.CreateAuditDataObject(AUDIT_RECORD_DEFAULTS);
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)defaultruleObject, AUDIT_SOURCE_ID, AuditTrailUtil.LocalNodeHostName);
            DataItemsFactoryUtil.SetIDataObject((IDataObjectWriteAccess)defaultruleObject, AUDIT_ACTIVE_PARTICIPANT, Requestor);
            return defaultruleObject;
        }


        ///<summary>Constructs and populates the requestor object for the Audit record
        ///</summary>
        private IDataObject Requestor
        {
            get
            {
                // Reads the associate descriptor stored by CreateFindData, so this is valid only
                // after a request data set was built with auditing on.
                IDataObject requestor = AuditTrailUtil.CreateRemoteNodeObject(
                    associateDescriptor.CallingAETitle, associateDescriptor.TCPIPAddressURL, associateDescriptor.PeerHostName);
                return requestor;
            }

        }
        #endregion
    }
}
