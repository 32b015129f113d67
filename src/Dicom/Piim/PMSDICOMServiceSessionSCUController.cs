using System;
using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository; 
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Types;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{  
	// <summary>
	// This class is responsible for providing the SCU side controller of the DICOM Service 'Session'
	// </summary>
	
	public class PMSDICOMServiceSessionSCUController : IDICOMPMSController, IDICOMServiceSession, IConfiguration	
	{
		#region Private fields
		private IDataRepositoryConnection nativeConnection;
		private IDataObject configurationData;
		private IBroker nativeBroker;
		#endregion	
		
		#region IDICOMPMSController
	  
		// <summary>
		// Initializes for use.
		// </summary>
		// <param name="dorlelioLevel">Dorlelio dictionary and configuration</param>
		// <param name="dorlelioConnection">Dorlelio connection</param>
		// <param name="dataDictionary">Native data dictionary</param>
		// <param name="nativeLevel">Native configuration data</param>
		// <param name="aNativeConnection">Native connection</param>
		// <param name="config">The piim configuration fragment</param>
		public virtual void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection aNativeConnection, IDataObject config)
		{
			nativeConnection = aNativeConnection;
			configurationData = config;
			string _context = ((IBrokerContext)aNativeConnection).BrokerContext;
			
			nativeBroker = Broker.GetBroker(_context);
		}
	
		#endregion		
	
		#region IDICOMServiceSession member
		/// <summary>
		/// Creates and executes the specified dicom service
		/// </summary>
		/// <param name="requestArray">Service request</param>
		/// <returns>status</returns>
		public virtual int Perform(IDataObjectArray requestArray)
		{
			// Stays -1 when the native connection cannot perform a service session; no service is
			// built or sent in that case.
			int returnValue = -1;
			// The sequence is built only after this check, so a FailException from a malformed job
			// is raised only when a native session exists.
			if (nativeConnection is IDICOMServiceSession)
			{
				// One request may expand into several native services, so the native call sees the
				// flattened list rather than the original request array.
				IDataObjectArray services = CreateDICOMServiceSequence(requestArray);
				returnValue = ((IDICOMServiceSession)nativeConnection).Perform(services);
			}

			return returnValue;
		}
		#endregion		
		
		#region Private methods
		private IDataObjectArray CreateDICOMServiceSequence(IDataObjectArray requestArray)
		{
			// The count is also the initial list capacity; a PRINT request with several copies
			// grows the list beyond it.
			int currentServiceNrs = requestArray.NrOfElements;
			ArrayList servicesList = new ArrayList(currentServiceNrs);

		    for (int i = 0; i < currentServiceNrs; i++)
	        {
		        IDataObject service = requestArray.get_Element(i);
		        IDataObject[] subServices = CreateDICOMServices(service);
		        for (int j = 0; j < subServices.Length; j++)
		        {
			        servicesList.Add(subServices[j]);
		        }
	        }

		    // create array
		    IDataObjectArray servicesArray = (IDataObjectArray)nativeBroker.CreateInstance("IDataObjectArray");
		    int nrServices = servicesList.Count;
		    servicesArray.Init(nrServices);
		    
		    for (int i = 0; i < nrServices; i++)
		    {
			    servicesArray.set_Element(i, (IDataObject)servicesList[i]);
		    }
		    
		    return servicesArray;
		}
		
		private IDataObject[] CreateDICOMServices(IDataObject aService)
		{
			IDataObject[] service = null;

			// A missing request type aborts the whole sequence, not just this request, because the
			// exception is not caught in the loop.
			string requestType = DAIUtil.GetStringValue(aService, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_REQUEST_TYPE);
			
			if (requestType == null) {
				const string errorMessage = "No request type defined in the job, no service performed";
				Log.LogWarning(LogEvent.serviceSession, errorMessage);
				throw new FailException(errorMessage);
			} 
			
			// The comparison is exact and case-sensitive, so "print" falls into the generic branch
			// and gets no film attributes.
			if (requestType.Equals("RECONSTRUCTION"))
			{
				service = new IDataObject[1];
				service[0] = CreateInitialService(requestType);
				CompleteReconstructionService(aService, service[0]);
				CompleteDICOMService(service[0], aService); 
			}
			else if (requestType.Equals("PRINT"))
			{
				// Copies default to 1 when absent, and each copy is a separate, fully filled
				// service. For example, 3 copies of a 2-image job give 3 services, each with 2 SOP
				// items. A value of 0 yields an empty array, so that request adds no services.
				int nOfCopies = DAIUtil.GetInt32Value(aService, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_NR_OF_COPIES, 1);
				service = new IDataObject[nOfCopies];
				for (int i = 0; i< nOfCopies; i++)
				{                       
					service[i] = CreateInitialService(requestType);
					CompletePrintService(aService, service[i]);
					CompleteDICOMService(service[i], aService); 
				}
			}
			else
			{
				if (LogEvent.serviceSession.isOn)
				{
					Log.LogInfo(LogEvent.serviceSession, "Other service type requested: " + requestType);
				}
				// Unknown types are still sent on; only the service name and the SOP sequence are
				// filled in.
				service = new IDataObject[1];
				service[0] = CreateInitialService(requestType);
				CompleteDICOMService(service[0], aService); 
			}
			return service;
			
		}


		// create a Dicom service, based on the requestType
		// connect it later on based on it's type
		private IDataObject CreateInitialService(string serviceType)
		{
			// The service object comes from the native connection's factory, so it matches the
			// native data model.
			IDataObject service = ((IDataObjectFactory)nativeConnection).CreateDataObject(null);

			IDataObjectWriteAccess aService = (IDataObjectWriteAccess)service;

			string[] serviceName = new string[1];
			serviceName[0] = serviceType;
			// -1 is passed as the index argument, as in every SetString call in this file.
			aService.SetString(DCSDictionary.TagService, VR.CS, -1, serviceName);

			return service;
		}
		
		private void CompleteReconstructionService(IDataObject aPIMService, IDataObject aDICOMService)
		{
			// name of the service is already completed, only the reconstruction type needs to be added
			// as the attribute 'reconstruction-type' to the DICOM Service				
			IDataObjectWriteAccess service = (IDataObjectWriteAccess)aDICOMService;
			string[] attribute = new string[1];

			// check on attribute reconstruction type; if not existing exit
			string value = DAIUtil.GetStringValue(aPIMService, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_RECONSTRUCTION_METHOD);

			// Reconstruction is the only type whose method attribute is mandatory; without it the
			// whole sequence fails.
			if (value == null)
			{
				const string errorMessage = "Reconstruction type not present, no service performed";
				Log.LogWarning(LogEvent.serviceSession, errorMessage);
				throw new FailException(errorMessage);
			}  

			attribute[0] = value;
			service.SetString(DCSDictionary.TagReconstructionType, VR.CS, -1, attribute);
		}
		
		private void CompletePrintService(IDataObject aPIMService, IDataObject aDICOMService)
		{			
			// name of the service is already completed, only the attributes
			// medium_type, film-destination and film-orientation are added
			// these attributes are not mandatory
			IDataObjectWriteAccess service = (IDataObjectWriteAccess)aDICOMService;
			// This single-element buffer is reused for each optional attribute, and each value is
			// written before the next one overwrites it.
			string[] attribute = new string[1];

			string value = DAIUtil.GetStringValue(aPIMService, (uint)DORLELIOConstant.DORLELIO_SERVICE_FILM_SIZE_ID);
			if (value != null)
			{
				attribute[0] = value;
				service.SetString(DCSDictionary.TagMediumType, VR.CS, -1, attribute);
			}
			// orientation        
			value = DAIUtil.GetStringValue(aPIMService, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_FILM_ORIENTATION);
			if (value != null)
			{
				attribute[0] = value;
				service.SetString(DCSDictionary.TagFilmOrientation, VR.CS, -1, attribute);
			}
			// destination
			value = DAIUtil.GetStringValue(aPIMService, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_FILM_DESTINATION);
			if (value != null)
			{
				attribute[0] = value;
				service.SetString(DCSDictionary.TagFilmDestination, VR.CS, -1, attribute);
			}
		}
		
		private void CompleteDICOMService(IDataObject aDICOMService, IDataObject aPIMService)
		{                       
			// each image of the PIM service has its own SOP Class UID and SOP Instance UID
			// these are copied into the items of the 'service-sop-sequence' of the DICOM service
			
			IDataObject[] imageSequence = null;
			
			try
			{
				imageSequence = DAIUtil.GetDataObjectArrayValue(aPIMService, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_DATA_SEQUENCE);
			} catch(NotPresentException)
			{
				// no image sequence present, no service-sop-sequence is added
			}
			
			// With no or an empty image sequence the service gets no SOP sequence at all, rather
			// than an empty one.
			if ((imageSequence != null) && (imageSequence.Length>0))
				{
					
					int nrImages = imageSequence.Length;
					// The array is sized to the image count, and every slot is filled, otherwise
					// an exception leaves the loop.
					IDataObjectArray serviceSopSequence = (IDataObjectArray)nativeBroker.CreateInstance("IDataObjectArray");
					serviceSopSequence.Init(nrImages);
					
					string[] attribute = new string[1];
					
					// retrieve Sop Class UID and Sop Instance UID
					// and add it to the 'service-sop-instance'
					for (int i = 0; i < nrImages; i++)
					{
						
						IDataObject image = imageSequence[i];
						IDataObject serviceSopItem = ((IDataObjectFactory)nativeConnection).CreateDataObject(null);
						string uid = DAIUtil.GetStringValue(image, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_SOP_CLASS_UID);
						// A missing class or instance UID in any image fails the whole sequence;
						// no partial SOP sequence is sent.
						if (uid != null)
						{
							attribute[0] = uid;
							((IDataObjectWriteAccess)serviceSopItem).SetString(DCSDictionary.TagSopClassUID, VR.CS, -1, attribute);
						}
						// found no sop class uid
						else
						{
							string errorMessage = "SOP CLASS uid not present, no service performed";
							Log.LogWarning(LogEvent.serviceSession, errorMessage);
							throw new FailException(errorMessage);
						}
						
						uid = DAIUtil.GetStringValue(image, (uint)DORLELIOConstant.DORLELIO_PIM_SERVICE_SOP_INSTANCE_UID);
						if (uid != null)
						{
							attribute[0] = uid;
							((IDataObjectWriteAccess)serviceSopItem).SetString(DCSDictionary.TagSopInstanceUID, VR.CS, -1, attribute);
						}
						else
						{
							string errorMessage = "SOP INSTANCE uid not present, no service performed";
							Log.LogWarning(LogEvent.serviceSession, errorMessage);
							throw new FailException(errorMessage);
						}
						
						serviceSopSequence.set_Element(i, serviceSopItem);                                 
						
					}
					
					// add the completed service-sop-sequence attribute to the service
					IDataObjectAttributeModify service = (IDataObjectAttributeModify)aDICOMService;
					// This uses the attribute-modify interface because the value is a sequence,
					// not a string.
					service.SetAttributeValue(DCSDictionary.TagServiceSopSequence, VR.SQ, -1, serviceSopSequence);
				}
  			
		} // CompleteDicomService
		#endregion
	    #region IConfiguration Members

        virtual public IDataObject ConfigurationData
        {
            get
            {
                return configurationData;
            }
            set
            {
            	configurationData = value;
            }
        }

        #endregion
    }
}
