/*
 * Handles DICOM N-EVENT-REPORT messages and acts only on storage commitment results. Perform
 * dispatches on the affected SOP class UID. For storage commitment, HandleStorageCommitment maps
 * the transaction UID to a repository object ID and loads that object. It then tags the object, or
 * the objects at the configured annotation level within its hierarchy, as COMPLETED or FAILED. The
 * status attribute is chosen per source repository. Missing attributes, an unsupported repository
 * or an unknown object end processing with a warning and no annotation.
 */
using System;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <remarks> Note that this does not implement the IPerformer interface because 
	/// we do not process it within the formal Action framework like our other commands. </remarks>
	public class SCPNEventReportDelegate
	{
		/// <summary>
		/// SOP class UIDs are matched as exact strings; EVENT_ID_FAILURE is the one event type
		/// treated as failure, and the two flags are the status values written.
		/// </summary>
		private const uint AFFECTED_SOP_CLASS_UID_TAG = 0x00000002;
		private const uint EVENT_TYPE_ID_TAG = 0x00001002;
		private const uint TRANSACTION_UID_TAG = 0x00081195;
		private const uint REPOSITORY_ID_TAG = 0x30012001;
		private const string STORAGE_COMMITMENT_PUSH_MODEL_SOP_CLASS = "1.2.840.10008.1.20.1";
		private const string PRINTER_SOP_CLASS = "1.2.840.10008.5.1.1.16";
		private const int EVENT_ID_FAILURE = 2;
		private const string FAILURE_STATUS_FLAG = "FAILED";
		private const string SUCCESS_STATUS_FLAG = "COMPLETED";

        /// <summary>
        /// Returns false only when the command has no affected SOP class UID; ignored print-status
        /// reports and unknown SOP classes still return true.
        /// </summary>
        public static bool Perform(IDataObject nEventCommandObject, IDataObject nEventDataObject, IDataRepositoryConnection repositoryConnection, IDataObject configData) 
		{
			// check operation type
			string operation = DAIUtil.GetStringValue(nEventCommandObject, AFFECTED_SOP_CLASS_UID_TAG);
            if ( operation == null ) 
			{
				Log.LogWarning(LogEvent.performer, "Unknown N-EVENT-REPORT received.");
				return false;
			}

            if (operation.Equals(STORAGE_COMMITMENT_PUSH_MODEL_SOP_CLASS))
            {
                HandleStorageCommitment(nEventCommandObject, nEventDataObject, repositoryConnection, configData);
            }
            else if (operation.Equals(PRINTER_SOP_CLASS))
            {
                Log.LogWarning(LogEvent.performer, "Unexpected print status N-EVENT-REPORT received, ignored");
            }
            else
            {
                Log.LogWarning(LogEvent.performer, "Unknwown N-EVENT-REPORT received.");
            }
			return true;
		}

        private static void HandleStorageCommitment(IDataObject nEventCommandObject, IDataObject nEventDataObject, IDataRepositoryConnection repositoryConnection, IDataObject configData)
        {
            // find the type of event 

            bool valueSafe = false;
            // valueSafe is filled by the read; if it stays false the event is dropped with a
            // warning before the dataset is looked at.
            int eventID = DAIUtil.GetUInt16Value(nEventCommandObject, EVENT_TYPE_ID_TAG, ref valueSafe);

            if (! valueSafe)
            {
                Log.LogWarning(LogEvent.performer, "N-EVENT does not contain expected attribute: DICOM_EVENT_TYPE_ID");
                
                return;
            }

            // find the attribute that allows us to compute the roid

            string transactionUid = DAIUtil.GetStringValue(nEventDataObject, TRANSACTION_UID_TAG);
            if (transactionUid == null)
            {
                Log.LogWarning(LogEvent.performer, "N-EVENT does not contain expected attributes: DICOM_TRANSACTION_UID");
                return;
            }

            // Given the eventing repositoryConnection, compute the corresponding data object
            // Strictly spoken the eventing repository connection to this connection does not carry the ability to accept a
            // transaction uid andre turn the roid. However, this is the most practical place here to put it.

            if (!(repositoryConnection is IDataTransactionUIDToROID))
            {
                Log.LogWarning(LogEvent.performer, "Destination repository does not implement the DataTransactionUIDToROID interface which is necessary for storage commit.");
                
                return;
            }

            string roid = null;

            try
            {
                // Any exception from the conversion is logged and ends processing, so no status is
                // written.
                roid = ((IDataTransactionUIDToROID)repositoryConnection).ComputeROIDFromTransactionUid(transactionUid);
            }
            catch (Exception e)
            {
                Log.LogWarning(LogEvent.performer, "Unable to compute roid from storage commit transaction uid.", e);
                return;
            }
        
            IDataObject resultObj = null;
            
            try 
            {
                // Only NotPresentException is handled here; other exceptions from AccessObject
                // propagate out of Perform, and the connection is cast to IDataAccess without a
                // type check.
                resultObj = ((IDataAccess)repositoryConnection).AccessObject(roid);
            }
            catch (NotPresentException e)
            {
                // The object ID is passed through patient anonymization before it reaches the log.
                Log.LogWarning(LogEvent.performer, "Repository does not contain Roid (" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "), object NOT committed: " + e.Message, e);

                return;                
            }
            uint statusTag = 0;

            // Determine which direction we shoul dbe annotating
            string sourceRepoId = null;

            // The source repository ID is required because it selects both the status tag and the
            // annotation level.
            if (configData.HasAttribute(REPOSITORY_ID_TAG))
            {
                sourceRepoId = DAIUtil.GetStringValue(configData, REPOSITORY_ID_TAG);
            }
            else
            {
                Log.LogWarning(LogEvent.performer, "Source repository does not have an ID");
                return;
            }

            statusTag = ConfigUtil.GetConfiguredStorageCommitStatusTag(sourceRepoId);

            // find will the level to which we annotate this status into the internal server is
            string annotationLevel = StatusTagAnnotater.GetAnnotationLevel(statusTag, repositoryConnection, sourceRepoId);
            
            // and get objects in thre hierarchy
            Set setOfObjects = new Set();

            // If AccessObject returned null the set stays empty and AnnotateSet is still called
            // with it.
            if (resultObj != null)
            {
                // An object already at the annotation level is annotated alone; otherwise a
                // storable object is replaced by its original data object before the hierarchy is
                // searched.
                if (resultObj.IsKindOfType(annotationLevel))
                {
                    setOfObjects.Add(resultObj);
                }
                else
                {
                    if (resultObj is IStorableObject)
                    {
                        resultObj = ((IStorableObject)resultObj).OriginalDataObject;
                    }
                    // find all objects at the appropriate level
                    PIIMUtils.CollectObjectsInHierarchy(resultObj, annotationLevel, setOfObjects);
                }
            }
            // and annotate them atomically

            string status;

            // Only event type 2 counts as failure: eventID 1 gives COMPLETED, 2 gives FAILED, and
            // any other value, including 0, also gives COMPLETED.
            if (eventID == EVENT_ID_FAILURE)
            {
                status = FAILURE_STATUS_FLAG;
            }
            else
            {
                status = SUCCESS_STATUS_FLAG;
            }

            // A failed annotation is logged as non-recoverable under the image transfer event but
            // does not change the value Perform returns.
            if (! StatusTagAnnotater.AnnotateSet((ISet) setOfObjects, statusTag, status))
            {
                Log.LogNonRecoverableError(LogEvent.imageTransfer, "Unable to update NEvent received Storage Commit status flag");
            }

        }
    }
}
