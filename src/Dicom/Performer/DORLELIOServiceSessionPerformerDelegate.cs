/*
 * Converts a performer's service sequence (reconstruction and print requests) into one request
 * that is sent over a DICOM service session, and reports the outcome as a sub-failure code.
 * CreateDelegatefor validates the job and builds the delegate. InitializeSteps then turns each
 * service's selected ROIDs into presentation-state/image UID groups. ProcessDataObject is called
 * per data object and queues one request object for each image. FinalizeTransfer copies the
 * service sequence, fills each copied service with the queued image references that match its
 * selection, performs the session and wraps the outcome in a new data object. InitializeSteps and
 * the ProcessDataObject calls must come before FinalizeTransfer, which reads the dictionary, the
 * selection list and the queue that they fill.
 */
using System;
using System.Collections;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using IBroker = Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IBroker;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using IPerformer=Zentevik.EvvaVex.Public.Interfaces.Job.Performer.IPerformer;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Types;
using IPkgDataObject=Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataObject;
using ISetDictionary=Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISetDictionary;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;



using DAIUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>
	/// Holds per-job state across the InitializeSteps, ProcessDataObject and FinalizeTransfer
	/// calls, so one instance serves one performer.
	/// </summary>
	public class DORLELIOServiceSessionPerformerDelegate
	{
		private IPerformer referencedPerformer;
		private IDataDictionary dataDictionary;
		private IDataRepositoryConnection sourceConnection;
		private IDICOMServiceSession targetConnection;
		/// <summary>
		/// One entry per service, in service-sequence order: a container of selected UID groups, or
		/// null when that service selected nothing.
		/// </summary>
		private IList selectedUIDsForServices;
		/// <summary>
		/// Created lazily by the first image passed to ProcessDataObject, so it stays null if no
		/// image was processed.
		/// </summary>
		private ArrayList serviceQueue;

        /// <summary>
		/// Contains images for which a presentation state exists.
		/// </summary>
		class ImagesProcessedByPresentationStateContainer
		{
			/// <summary>
			/// Parallel lists: the image list at index i belongs to the presentation state UID at
			/// index i, and null is a valid key for images selected without a preceding
			/// presentation state.
			/// </summary>
			private ArrayList presentationStates;
			private ArrayList imagesBelongingToPresentationState;
		
			internal ImagesProcessedByPresentationStateContainer()
			{
				presentationStates = new ArrayList();
				imagesBelongingToPresentationState = new ArrayList();
			}

			/// <summary>
			/// Linear search that treats null as an ordinary key, so the null group is found like
			/// any other; returns -1 when absent.
			/// </summary>
			private int FindPresentationState(string presentationStateUID)
			{
				int nrOfPresentationStates = presentationStates.Count;
				for (int i = 0; i < nrOfPresentationStates; i++)
				{
					string uid = (string)presentationStates[i];
					if (presentationStateUID == null)
					{
						if (uid == null)
						{
							return i;
						}
					}
					else if (presentationStateUID.Equals(uid))
					{
						return i;
					}
				}
				return - 1;
			}

			/// <summary>
			/// Sums the sizes of all groups; an image added twice counts twice, so this equals the
			/// number of additions, not distinct images.
			/// </summary>
			internal int NrOfImages()
			{
				int retValue = 0;

				int nrOfPresentationStates = imagesBelongingToPresentationState.Count;
				for (int i = 0; i < nrOfPresentationStates; i++)
				{
					ArrayList images = (ArrayList) imagesBelongingToPresentationState[i];
					retValue += images.Count;
				}

				return retValue;
			}

			/// <summary>
			/// Creates a new group with this image when the presentation state is unseen, otherwise
			/// appends to the existing group; duplicates are not filtered.
			/// </summary>
			public virtual void AddPresentationstateImageCouple(string presentationStateUID, string imageUID)
			{
				
				int index = FindPresentationState(presentationStateUID);
				if (index == - 1)
				{
					ArrayList imagesProcessed = new ArrayList();
					presentationStates.Add(presentationStateUID);
					imagesProcessed.Add(imageUID);
					imagesBelongingToPresentationState.Add(imagesProcessed);
					return ;
				}
				else
				{
					ArrayList imagesProcessed = (ArrayList) imagesBelongingToPresentationState[index];
					imagesProcessed.Add(imageUID);
				}
			}

			/// <summary>
			/// Matches only within the group of the given presentation state, so the same image
			/// under a different state returns false. imageUID must be non-null, since Equals is
			/// called on it.
			/// </summary>
			public virtual bool ContainsPresentationstateImageCouple(string presentationStateUID, string imageUID)
			{
				
				int index = FindPresentationState(presentationStateUID);
				if (index == - 1)
				{
					return false;
				}
				else
				{
					ArrayList imagesProcessed = (ArrayList) imagesBelongingToPresentationState[index];
					int nrOfImages = imagesProcessed.Count;
					for(int i=0; i< nrOfImages; i++)
					{
						string s = (string) imagesProcessed[i];
						if(imageUID.Equals(s))
							return true;
					}
					return false;
				}
			}

			/// <summary>
			/// Searches every group regardless of presentation state; imageUID must be non-null.
			/// </summary>
			public virtual bool ContainsImage(string imageUID)
			{
				int nrOfPresentationStates = imagesBelongingToPresentationState.Count;
				for (int i = 0; i < nrOfPresentationStates; i++)
				{
					ArrayList images = (ArrayList) imagesBelongingToPresentationState[i];
					int nrOfImages = images.Count;
					for(int j = 0; j < nrOfImages; j++)
					{
						string img = (string)images[j];
						if(imageUID.Equals(img))
							return true;
					}
				}
				return false;
			}
		}

        /// <summary>
		/// Creates delegate.
		/// </summary>
		/// <returns>delegate instance</returns>
		public static DORLELIOServiceSessionPerformerDelegate CreateDelegatefor(IPerformer aPerformer,
			IDataRepositoryConnection aSourceConnection, IDataRepositoryConnection aTargetConnection)
		{
			// Null tells the caller there is nothing for this delegate to do: a skipped performer,
			// no service sequence, or a missing attribute (NotPresentException).
			if (aPerformer.Status == PerformerStatus.Skipped)
				return null;

			// Retrieve the serviceSequence
			IDataObject inParameters = aPerformer.InParameters;
			IDataObject[] serviceSequence;
			string feedbackMessage;
			try
			{
				// A sequence that is present but fails validation is a hard failure rather than a
				// null result.
				serviceSequence = DAIUtil.GetDataObjectArrayValue(inParameters, PIMConstants.ServiceSequence);
				if (serviceSequence == null)
					return null;
				else if(!IsValidServiceSequence(serviceSequence))
				{
					feedbackMessage = "The service request is not valid.";
					Log.LogWarning(LogEvent.serviceSession, feedbackMessage);
					throw new FailException(feedbackMessage);
				}
				
			}
			catch (NotPresentException )
			{
				return null;
			}
			
			//check input
			if (!(aTargetConnection is IDICOMServiceSession))
			{
				// The target must be a service session because FinalizeTransfer calls Perform on
				// it and casts it to a data object factory.
				feedbackMessage = "The connection does not implement the IDICOMServiceSession interface";
				Log.LogWarning(LogEvent.serviceSession, feedbackMessage);
				throw new FailException(feedbackMessage);
			}

			return new DORLELIOServiceSessionPerformerDelegate(aPerformer, aSourceConnection, (IDICOMServiceSession) aTargetConnection);
		}

        /// <summary>
        /// Stops at the first invalid service; an empty sequence is valid.
        /// </summary>
        private static bool IsValidServiceSequence(IDataObject[] serviceSequence)
		{
		    bool retValue=true;
		    for(int i=0;i<serviceSequence.Length && retValue!=false;i++)
		    {
		        retValue = IsValidService(serviceSequence[i]);
		    }
		    return retValue;
		}

        /// <summary>
        /// Needs sourceConnection to resolve ROIDs, so it runs after construction. Returns null
        /// when the service selects nothing, which CompleteImageReferences reads as "send every
        /// queued image".
        /// </summary>
        private ImagesProcessedByPresentationStateContainer ConvertROIDsToUIDsForService(IDataObject aService)
        {
            string[] requestSelectedObjects = null;
            requestSelectedObjects = DAIUtil.GetDataROIDArrayValue(aService, PIMConstants.RequestSelectedObjects);
            if (requestSelectedObjects == null || requestSelectedObjects.Length <= 0)
            {
			    return null;
            }
            ImagesProcessedByPresentationStateContainer imagesProcessedByPresentationStateContainer = new ImagesProcessedByPresentationStateContainer();
            // Declared outside the loop on purpose: each image is grouped under the most recent
            // presentation state seen before it in the list. For example, ROIDs [image A, state P,
            // image B, image C] give the couples (null, A), (P, B), (P, C).
            string presentationStateUID = null;
            for(int i = 0; i < requestSelectedObjects.Length; i++)
            {
            	string missionRelatedROID = requestSelectedObjects[i];
                try
                {
                    // Any failure here, including the FailExceptions thrown below for images
                    // without a UID or objects of another type, is rewrapped by the catch as one
                    // illegal-caller FailException.
                    IDataObject dataObject = ((IDataAccess)sourceConnection).AccessObject(missionRelatedROID);
                    if (dataObject.IsKindOfType(PIMConstants.PresentationState_DOTName))
                    {
                        presentationStateUID = DAIUtil.GetStringValue(dataObject, PIMConstants.RelatedSOPInstanceUid);
                    }
                    else if (dataObject.IsKindOfType(PIMConstants.Image_DOTName))
                    {
					    string imageUID = DAIUtil.GetStringValue(dataObject, PIMConstants.RelatedSOPInstanceUid);
					    if(imageUID == null)
					    {
					        McsException mex = new FailException("Illegal selected ROID for service session request.");
				            mex.ErrorCode = McsException.EC_IllegalCaller;
					        throw mex;
					    }
					    imagesProcessedByPresentationStateContainer.AddPresentationstateImageCouple(presentationStateUID, imageUID);
                    }
                    else
                    {
                        McsException ex = new FailException("Unexpected selected ROID for service session request.");
                        ex.ErrorCode = McsException.EC_IllegalCaller;
                        throw ex;
                    }
                }
                catch (Exception e)
                {
				    // Keeps the underlying exception as the inner exception so the specific reason
				    // stays available.
				    throw new FailException("Illegal selected ROID for service session request.", e, McsException.EC_IllegalCaller);
                }
            }
            return imagesProcessedByPresentationStateContainer;

        }

        /// <summary>
        /// A missing request type is invalid. Unknown request types are accepted without checks,
        /// and only reconstruction and print get type-specific validation.
        /// </summary>
        private static bool IsValidService(IDataObject aService)
		{
			bool retValue = true;
			string requestType = DAIUtil.GetStringValue(aService, PIMConstants.RequestType);
			if (requestType == null)
			{
				Log.LogWarning(LogEvent.serviceSession, "No request type defined in the job");
				return false;
			}
			switch (requestType)
			{
				case PIMConstants.ReconstructionService :
					retValue = IsValidReconstructionService(aService);
					break;

				case PIMConstants.PrintService :
					retValue = IsValidPrintService(aService);
					break;

				default :
					return true;
			}
			return retValue;
		}

		/// <summary>
		/// Accepts only the bolus chase, colon and spine reconstruction types; the same list is
		/// checked again in CompleteReconstructionService.
		/// </summary>
		private static bool IsValidReconstructionService(IDataObject aService)
		{
			string reconstructionType = DAIUtil.GetStringValue(aService, PIMConstants.ReconstructionType);
			if (reconstructionType == null)
			{
				Log.LogWarning(LogEvent.serviceSession, "Reconstruction type not present");
				return false;
			}

			if (!reconstructionType.Equals(DICOMConnectionConstants.ReconstructionTypeBolusChase) &&
				!reconstructionType.Equals(DICOMConnectionConstants.ReconstructionTypeColon) &&
				!reconstructionType.Equals(DICOMConnectionConstants.ReconstructionTypeSpine) )
				return false;
			
			return true;
		}

		/// <summary>
		/// Accepts every print service.
		/// </summary>
		private static bool IsValidPrintService(IDataObject aService)
		{
			return true;
		}
        
		/// <summary>
		/// Created when each instance is constructed; used later to create the result data object
		/// and the data object arrays.
		/// </summary>
		private IBroker contextBroker = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(IFactoryNames.PERFORMERS);

        /// <summary>
        /// Private so instances come only from CreateDelegatefor, after the job and target
        /// connection have been checked.
        /// </summary>
        private DORLELIOServiceSessionPerformerDelegate(IPerformer aReferencedPerformer, IDataRepositoryConnection aSourceConnection,
			IDICOMServiceSession aTargetConnection)
		{
			referencedPerformer = aReferencedPerformer;
			sourceConnection = aSourceConnection;
			targetConnection = aTargetConnection;
		}

		/// <summary>
		/// Must run before FinalizeTransfer: it sets dataDictionary, which CopySequenceArray and
		/// the result object rely on, and fills selectedUIDsForServices, which CompleteSequence
		/// indexes by service number.
		/// </summary>
		public virtual void InitializeSteps()
		{
            dataDictionary = ((IGetDataDictionary) referencedPerformer).Dictionary;
			
			IDataObject inParameters = referencedPerformer.InParameters;
			IDataObject[] serviceSequence = DAIUtil.GetDataObjectArrayValue(inParameters, PIMConstants.ServiceSequence);
            
            if (serviceSequence == null)
            {
                FailException failException = new FailException("Software bug!!");
                failException.ErrorCode = McsException.EC_IllegalCaller;
                throw failException;
            }
            
            // Filled in the same order as the service sequence, and one entry, possibly null, is
            // added per service so indexes line up with the copied sequence later.
            selectedUIDsForServices = Factory.CreateIOrderedCollection();
		    int nrOfServices;
			if (serviceSequence == null)
		    {
		        nrOfServices = 0;
		    }
		    else
		    {
		        nrOfServices = serviceSequence.Length;
		    }
		    for (int serviceNr = 0; serviceNr < nrOfServices; serviceNr++)
		    {
		        ImagesProcessedByPresentationStateContainer images = ConvertROIDsToUIDsForService(serviceSequence[serviceNr]);
			    selectedUIDsForServices.Add(images);
		    }
		}

		/// <summary>
		/// Non-image objects are ignored. For each image, a request object is built with the
		/// destination SOP class and instance UIDs and, when present, its referenced image
		/// sequence, so CompleteImageReferences can later match the image against
		/// presentation-state selections.
		/// </summary>
		public virtual void ProcessDataObject(IDataObject dataObject)
		{
			if (dataObject.IsKindOfType(PIMConstants.Image_DOTName))
			{
                // The request object comes from the target connection's factory, so it is built in
                // the session's own data model.
                IDataObject requestDataObject = ((IDataObjectFactory)targetConnection).CreateDataObject(null);
				string[] imageType = new string[1];

				string implementationClassUid;
                implementationClassUid = DAIUtil.GetStringValue(dataObject, PIMConstants.SOPClassUID);
				// An image without a SOP class UID or instance UID aborts processing with an
				// illegal-parameter error rather than being skipped.
				if(implementationClassUid == null)
				{
				    string feedbackMessage;
				    feedbackMessage = "SOP CLASS uid not present, no service performed";
					Log.LogWarning(LogEvent.serviceSession, feedbackMessage);
					FailException failException = new FailException(feedbackMessage);
					failException.ErrorCode = McsException.EC_IllegalParameterValue;
					throw failException;
				}
				imageType[0]  = implementationClassUid;
				((IDataObjectWriteAccess)requestDataObject).SetString(DataAccessConstants.DestinationSOPClassUIDEnt_IID, DataAccessConstants.UI_VR, -1, imageType);

				implementationClassUid = DAIUtil.GetStringValue(dataObject, PIMConstants.RelatedSOPInstanceUid);
				if(implementationClassUid == null)
				{
				    string feedbackMessage;
				    feedbackMessage = "SOP INSTANCE uid not present, no service performed";
					Log.LogWarning(LogEvent.serviceSession, feedbackMessage);
					FailException failException = new FailException(feedbackMessage);
					failException.ErrorCode = McsException.EC_IllegalParameterValue;
					throw failException;
				}
				imageType[0]  = implementationClassUid;
				((IDataObjectWriteAccess)requestDataObject).SetString(DataAccessConstants.DestinationSOPInstanceUIDEnt_IID, DataAccessConstants.UI_VR, -1, imageType);
				
				// Copies the referenced image sequence so GetSourceSOPInstanceUID can find the
				// presentation state and source image this image was derived from.
				if (dataObject.HasAttribute(DataAccessConstants.ReferencedImageSequenceEnt_IID))
				{
                    uint iid = DataAccessConstants.ReferencedImageSequenceEnt_IID;
					DAIUtil.SetDataObjectArrayValue(requestDataObject, iid,
						DAIUtil.GetDataObjectArrayValue(dataObject, iid));
				}

				if (serviceQueue == null)
				{
					serviceQueue = new ArrayList(10);
				}
				serviceQueue.Add(requestDataObject);
			}
		}

		/// <summary>
		/// Outcome 0 means success. The first nonzero code from validation, completion or the
		/// session Perform call is written as SubFailureType into a fresh data object built with
		/// the performer's dictionary. Session failures are reported through that code, not thrown,
		/// except the missing-attribute case below.
		/// </summary>
		public virtual IDataObject FinalizeTransfer()
		{
			IDataObjectArray serviceSequence = null;

			IDataAttributeValue attributeValue = null;
			IDataObject inParameters = referencedPerformer.InParameters;
			attributeValue = inParameters.GetAttributeValue(PIMConstants.ServiceSequence);
			if (attributeValue != null)
			{
				serviceSequence = (IDataObjectArray) attributeValue;
			}
			else
			{
                FailException failException = new FailException("Software bug!!. PIMConstants.ServiceSequence Attrbiute is not present");
                failException.ErrorCode = McsException.EC_IllegalCaller;
                throw failException;
			}
			// Zero stays the success marker through the steps below; each step runs only while it
			// is still zero.
			short outcome = 0;
			if (serviceSequence == null || serviceSequence.NrOfElements <= 0)
			{
				Log.LogWarning(LogEvent.serviceSession, "No service sequence defined in the job, no services performed");
				outcome = PIMConstants.NoDatastoreObjectsTransferred;
			}

			IDataObjectArray copiedSequence = null;
			if (outcome == 0)
			{
				// Works on a copy, so CompleteImageReferences writes ImageSequenceTo into the
				// copied services that are sent, not into the performer's InParameters objects.
				copiedSequence = CopySequenceArray(serviceSequence);
			
				outcome = CompleteSequence(copiedSequence);
			}

			if (outcome == 0)
			{
				try
				{
					// Maps session error codes to PIM outcome codes; for example, a broken
					// connection becomes NotAllDatastoreObjectsTransferred, and any unlisted
					// nonzero code becomes GeneralClassificationUnspecified.
					int evError = targetConnection.Perform(copiedSequence);
					if (evError != DICOMConnectionConstants.Success)
					{
						Log.LogWarning(LogEvent.serviceSession, "An EV error occured: " + evError);
						switch(evError)
						{
							case DICOMConnectionConstants.EV_NAME_INVALID_ERROR:
								outcome = PIMConstants.NoConnectionAvailable;
								break;
							case DICOMConnectionConstants.EV_IDENTITY_ERROR:
							case DICOMConnectionConstants.EV_CONNECTION_FAILED_ERROR:
								outcome = PIMConstants.GeneralClassificationUnspecified;
								break;
							case DICOMConnectionConstants.EV_CONNECTION_BROKEN_ERROR:
								outcome = PIMConstants.NotAllDatastoreObjectsTransferred;
								break;
							case DICOMConnectionConstants.EV_OPERATION_DECLINED_ERROR:
								outcome = PIMConstants.ProtocolErrorRecoverable;
								break;
							case DICOMConnectionConstants.EV_ASSOC_PROTOCOL_ERROR:
								outcome = PIMConstants.ImplementationConventionNotObserved;
								break;
							case DICOMConnectionConstants.EV_ASSOC_PEER_NOTSPECIFIED:
								outcome = PIMConstants.InvalidParameterValue;
								break;
							case DICOMConnectionConstants.EV_SVC_ROI_NOT_IMAGE_ERROR:
								outcome = PIMConstants.GeneralClassificationUnspecified;
								break;

							default :
								outcome = PIMConstants.GeneralClassificationUnspecified;
								break;
						}
					}
				}
				catch (IOException e)
				{
					Log.LogWarning(LogEvent.serviceSession, "An IO error occured while sending/receiving the request/result: " + e.GetType().FullName, e);
					outcome = PIMConstants.GeneralClassificationUnspecified;
				}
			}

			// Built even on failure so the caller always gets an outcome object.
			IDataObject resultObject = (IDataObject) contextBroker.CreateInstance(IPublicFactoryNames.DataObject);
			((IPkgDataObject)resultObject).Init(null, dataDictionary);
			short[] resultSubFailureType = { outcome };
			((IDataObjectWriteAccess)resultObject).SetInt16(PIMConstants.SubFailureType, DataAccessConstants.SS_VR, -1, resultSubFailureType);
			return resultObject;
		}

		/// <summary>
		/// Pairs service i with selection entry i from InitializeSteps and stops at the first
		/// service that returns a nonzero code.
		/// </summary>
		private short CompleteSequence(IDataObjectArray serviceSequence)
		{
			short errorNumber = 0;
			for (int serviceNr = 0, nrOfServices = serviceSequence.NrOfElements;
				 serviceNr < nrOfServices && errorNumber == 0; serviceNr++)
			{
				IDataObject aService = serviceSequence[serviceNr];
				// The cast accepts null entries, which mean that service selected no objects.
				ImagesProcessedByPresentationStateContainer container = (ImagesProcessedByPresentationStateContainer)selectedUIDsForServices[serviceNr];
				errorNumber = CompleteService(aService, container);
			}
			return errorNumber;
		}

		/// <summary>
		/// Checks the request ID and type, runs type-specific checks, and only on success adds the
		/// image references; unknown request types skip straight to the image references.
		/// </summary>
		private short CompleteService(IDataObject aService, ImagesProcessedByPresentationStateContainer container)
		{
			short errorNumber = 0;
			string requestID = DAIUtil.GetStringValue(aService, PIMConstants.RequestID);
			if (requestID == null)
			{
				Log.LogWarning(LogEvent.serviceSession, "No request id defined in the job, no service performed");
				return PIMConstants.NoDatastoreObjectsTransferred;
			}
			
			string requestType = DAIUtil.GetStringValue(aService, PIMConstants.RequestType);
			if (requestType == null)
			{
				Log.LogWarning(LogEvent.serviceSession, "No request type defined in the job, no service performed");
				return PIMConstants.NoDatastoreObjectsTransferred;
			}
			
			if (requestType.Equals(PIMConstants.ReconstructionService))
			{
				errorNumber = CompleteReconstructionService(aService);
			}
			else if (requestType.Equals(PIMConstants.PrintService))
			{
				errorNumber = CompletePrintService(aService);
			}
			else
				errorNumber = 0;
			
			// Image references are attached only when the type-specific check succeeded.
			if (errorNumber == 0)
				errorNumber = CompleteImageReferences(aService, container);

			return errorNumber;
		}

		/// <summary>
		/// Repeats the reconstruction type check from IsValidReconstructionService but returns an
		/// outcome code instead of a bool.
		/// </summary>
		private short CompleteReconstructionService(IDataObject aService)
		{
			short errorNumber = 0;
			string reconstructionType = DAIUtil.GetStringValue(aService, PIMConstants.ReconstructionType);
			if (reconstructionType == null)
			{
				Log.LogWarning(LogEvent.serviceSession, "Reconstruction type not present, no service performed");
				return PIMConstants.NoDatastoreObjectsTransferred;
			}


			if (!reconstructionType.Equals(DICOMConnectionConstants.ReconstructionTypeBolusChase) &&
				!reconstructionType.Equals(DICOMConnectionConstants.ReconstructionTypeColon) &&
				!reconstructionType.Equals(DICOMConnectionConstants.ReconstructionTypeSpine) )
				errorNumber = PIMConstants.NoDatastoreObjectsTransferred;

			return errorNumber;
		}

		/// <summary>
		/// Print services need no extra completion, so this returns success.
		/// </summary>
		private short CompletePrintService(IDataObject aService)
		{
			short errorNumber = 0;

			return errorNumber;
		}

		/// <summary>
		/// Scans the referenced image sequence and returns the first instance UID whose class
		/// matches the requested kind: a presentation state class for PresentationState_DOTName,
		/// any other class for Image_DOTName. Items missing either UID are skipped; null means no
		/// match.
		/// </summary>
		private string GetSourceSOPInstanceUID(IDataObject srcObject, string objectType)
		{
            IDataObject[] imageSequence = DAIUtil.GetDataObjectArrayValue(srcObject, DataAccessConstants.ReferencedImageSequenceEnt_IID);
            if (imageSequence != null)
            {
                for(int i = 0; i < imageSequence.Length; i++)
                {
                    IDataObject referencedObject = imageSequence[i];
                    string sopClass = DAIUtil.GetStringValue(referencedObject, DataAccessConstants.ReferencedSOPClassUIDEnt_IID);
                    string sopInstance = DAIUtil.GetStringValue(referencedObject, DataAccessConstants.ReferencedSOPInstanceUIDEnt_IID);
                    
            		if(sopClass != null && sopInstance != null)
            		{
            			if(DICOMUtils.IsPIIMPresentationState(sopClass))
            			{
            				if(objectType.Equals(PIMConstants.PresentationState_DOTName))
            					return sopInstance;
            			}
            			else 
            			{
            				if(objectType.Equals(PIMConstants.Image_DOTName))
            					return sopInstance;
            			}
            		}
                }
            }
			return null;
		}

		/// <summary>
		/// Builds the ImageSequenceTo attribute for one service. With a selection, a queued image
		/// is included when its source image matches a selected (state, image) couple or, if it
		/// names no source image, when its own instance UID is selected. The included count must
		/// equal the expected count. For example, with 3 selected couples and 5 queued images,
		/// exactly 3 matches succeed and 2 give NotAllDatastoreObjectsTransferred.
		/// </summary>
		private short CompleteImageReferences(IDataObject aService, ImagesProcessedByPresentationStateContainer container)
		{
			if (serviceQueue == null || serviceQueue.Count == 0)
			{
				return PIMConstants.NoDatastoreObjectsTransferred;
			}

			bool useSelectedImages = true;
			
			string[] selectedObjects = null;
			selectedObjects = DAIUtil.GetDataROIDArrayValue(aService, PIMConstants.RequestSelectedObjects);
			 
			// No selection means every queued image is included, and the expected count is the
			// queue length, so the count check then always passes.
			if (selectedObjects == null || selectedObjects.Length == 0 || container == null)
			{
				useSelectedImages = false;
			}

			IDataObjectArray requestSequence = (IDataObjectArray) contextBroker.CreateInstance(IPublicFactoryNames.DataObjectArray);

			int nrOfImages = serviceQueue.Count;
			IList requestSequenceTo = Factory.CreateIOrderedCollection();
			for(int i = 0; i < nrOfImages; i++)
			{
				IDataObject iod = (IDataObject) serviceQueue[i];

			        bool anObjectMustbeIncluded = false;
					// Despite the variable name, this holds the destination SOP class UID, and it
					// is written to SOPClassUID below.
					string mediaStorageSOPInstanceUID = DAIUtil.GetStringValue(iod, DataAccessConstants.DestinationSOPClassUIDEnt_IID);
					string relatedSOPInstanceUID = DAIUtil.GetStringValue(iod, DataAccessConstants.DestinationSOPInstanceUIDEnt_IID);
					if (useSelectedImages)
					{
						string requestSOPInstanceUID = GetSourceSOPInstanceUID(iod, PIMConstants.PresentationState_DOTName);
						string relSOPInstanceUID = GetSourceSOPInstanceUID(iod, PIMConstants.Image_DOTName);
						// Without a referenced source image, matching falls back to the image's
						// own instance UID against any group. Otherwise the source state (possibly
						// null) and the source image must match as a couple.
						if(relSOPInstanceUID == null )  // image does not refer explicilty to a presentation state
						{
							if (relatedSOPInstanceUID != null && container.ContainsImage(relatedSOPInstanceUID))
				    		{
								anObjectMustbeIncluded = true;
				    		}
						}
						else if (container.ContainsPresentationstateImageCouple(requestSOPInstanceUID, relSOPInstanceUID))
						{
							anObjectMustbeIncluded = true;
						}
					}
					else
					{
						anObjectMustbeIncluded = true;
					}
					
			        
			    if (anObjectMustbeIncluded)
    	    	{
			    	ArrayList sequenceTo = new ArrayList();
    				sequenceTo.Add(mediaStorageSOPInstanceUID);
    				sequenceTo.Add(relatedSOPInstanceUID);
    				requestSequenceTo.Add(sequenceTo);
    			}
			}
			
			// Compares counts only, so the check depends on each selected couple matching exactly
			// one queued image.
			int nrOfExpectedImages;
			if (useSelectedImages)
			{
				nrOfExpectedImages = container.NrOfImages();
			}
			else
			{
				nrOfExpectedImages = serviceQueue.Count;
			}
			if (nrOfExpectedImages != requestSequenceTo.Count)
			{
				Log.LogWarning(LogEvent.serviceSession, "Not all selected objects are transferred");
				return PIMConstants.NotAllDatastoreObjectsTransferred;
			}
			// Sized to the included entries, so the array has no empty slots.
			nrOfImages = requestSequenceTo.Count;
			requestSequence.Init(nrOfImages);

			for (int i = 0; i < nrOfImages; i++)
			{
				ArrayList s = (ArrayList)requestSequenceTo[i];
				string mediaStorageSOPInstanceUID = (string) s[0];
				string relatedSOPInstanceUID = (string) s[1];
			
		        // Each entry carries only the SOP class UID and instance UID of an included image.
		        IDataObject aDataObject = (IDataObject) ((IDataObjectFactory) targetConnection).CreateDataObject(null);
				string[] singleStringValue = new string[1];
				singleStringValue[0] = mediaStorageSOPInstanceUID ;
				((IDataObjectWriteAccess)aDataObject).SetString(PIMConstants.SOPClassUID, DataAccessConstants.UI_VR, -1, singleStringValue);
				singleStringValue[0] = relatedSOPInstanceUID ;
				((IDataObjectWriteAccess)aDataObject).SetString(PIMConstants.RelatedSOPInstanceUid, DataAccessConstants.UI_VR, -1, singleStringValue);
				requestSequence[i] = aDataObject;
			}

			((IDataObjectAttributeModify)aService).SetAttributeValue(PIMConstants.ImageSequenceTo, DataAccessConstants.SQ_VR, DataRange.All, requestSequence);
			
			return 0;
		}
		
        /// <summary>
        /// Returns a new array initialised from the source. Each element then gets the performer's
        /// dictionary from InitializeSteps before CompleteSequence modifies it, so that method must
        /// already have run.
        /// </summary>
        private IDataObjectArray CopySequenceArray(IDataObjectArray sourceArray)
		{				
			if (sourceArray == null)
			    return null;
			    
			IDataObjectArray imageSequenceTo = (IDataObjectArray) contextBroker.CreateInstance(IPublicFactoryNames.DataObjectArray);
			imageSequenceTo.InitFrom(sourceArray);
			
			// Set the dictionary of all the DataObject's contained in the sequence
			for (int i = 0, nrOfImages = imageSequenceTo.NrOfElements; i < nrOfImages; i++)
			{
				// Elements are read back from the new array, so the dictionary is set on the
				// copy's elements.
				IDataObject imageInSequence = imageSequenceTo[i];
                ((ISetDictionary) imageInSequence).Dictionary = dataDictionary;
			}
			return imageSequenceTo;
		}
    }
}
