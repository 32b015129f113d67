/*
 * Builds MPPS data objects for the create and set controllers and prepares them for sending over
 * the native connection. Init must run first: it stores the configuration and native connection,
 * takes the DICOM dictionary from that connection and fetches the DICOM broker.
 * CreateMppsDataObject makes a new N-service object of the requested type, filters the input into
 * it, copies the SOP UIDs from the input and then verifies attribute presence. ConvertMPPSObject
 * then applies an external converter if the configuration names one. The create and set subclasses
 * call these two steps in that order before passing the result to the native connection.
 */
using System;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	/// <summary>This class encapsulates the functionality to perform an MPPS create
	/// to FSS.
	/// </summary>
	public abstract class PMSDICOMMppsController : IDICOMPMSController, IConfiguration, IInParamsConfiguration
	{
		/// <summary>The native level repository connection.</summary>
		protected internal IDataRepositoryConnection nativeConnection;
		/// <summary>The DICOM data dictionary.</summary>
		protected internal IDataDictionary dicomDictionary;
		/// <summary>The DICOM broker.</summary>
		protected internal Broker dicomBroker;
		/// <summary>The InParams data.</summary>
		protected internal IDataObject inParamsData;
		/// <summary>The configuration data.</summary>
		protected internal IDataObject configurationData;

		/// <inheritdoc />
		virtual public void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection ntvConnection, IDataObject config)
		{
			configurationData = config;
			nativeConnection = ntvConnection;
			// The native connection must implement IGetDataDictionary, or this cast throws. Every
			// MPPS object is initialised and verified against this dictionary, so Init has to run
			// before CreateMppsDataObject.
			dicomDictionary = ((IGetDataDictionary) nativeConnection).Dictionary;
			dicomBroker = Broker.GetBroker( "DICOM");
		}
		protected internal IDataObject CreateMppsDataObject(IDataObject mppsFrom, string type)
		{	
			// A new object is made on each call. The type string comes from the subclass, such as
			// MppsCreate or MppsSetFinal, and is passed to Init together with the dictionary.
			IDICOMNServiceDataObject mppsObject = (IDICOMNServiceDataObject)Broker.GetBroker("DICOM").CreateInstance("IDICOMNServiceDataObject");
			((IPkgDataObject)mppsObject).Init( type, dicomDictionary);
			try
			{   
				if(LogEvent.mppsController.isOn)
				{
					Log.LogInfo(LogEvent.mppsController, "Input MPPS object " + mppsFrom);
				}
				// Filtering runs before the UIDs are set. As a result, the SOP Class UID
				// (0008,0016) and SOP Instance UID (0008,0018) read below from mppsFrom always end
				// up on the result, whatever the filter kept.
				DataObjectUtil.FilterObject((IDataObject)mppsObject, mppsFrom, true, false, 1, dicomBroker);
				if(LogEvent.mppsController.isOn)
				{
					Log.LogInfo(LogEvent.mppsController, "Filtered MPPS object " + mppsObject);
				}
				string mppsObjectSOPClassUID = DAIUtil.GetStringValue(mppsFrom, 0x00080016);
				mppsObject.SOPClassUID = mppsObjectSOPClassUID;
				string mppsObjectSOPInstanceUID = DAIUtil.GetStringValue(mppsFrom, 0x00080018);
				mppsObject.SOPInstanceUID = mppsObjectSOPInstanceUID;
		
			}
			catch (NotPresentException exception)
			{
				// A missing attribute is logged and rethrown as FailException, with the original
				// exception kept as the inner one. No partly built object is returned.
				Log.LogNonRecoverableError(LogEvent.mppsController, exception.Message, exception);
				throw new FailException(exception.Message, exception);
			}
			if(LogEvent.mppsController.isOn)
			{
				Log.LogInfo(LogEvent.mppsController, "MPPS object "+ mppsObject +" SOPClassUID = "+ mppsObject.SOPClassUID + " SOPInstanceUID = "+ mppsObject.SOPInstanceUID);
			}
			if(LogEvent.mppsController.isOn)
			{
				Log.LogInfo(LogEvent.mppsController, "Verifying MPPS object");
			}
			// Verification runs after the UIDs are assigned, so their presence is checked as well.
			// A failed check throws FailException from VerifyMppsDataObject.
			VerifyMppsDataObject((IDataObject)mppsObject);
			if(LogEvent.mppsController.isOn)
			{
				Log.LogInfo(LogEvent.mppsController, "Verification OK");
			}

			return (IDataObject)mppsObject;
		}
		

		protected internal void VerifyMppsDataObject(IDataObject mppsObject)
		{
			// A new verifier comes from the DEFAULT broker on each call and uses the same DICOM
			// dictionary that initialised the object.
			IDataObjectVerifier verifier = (IDataObjectVerifier) Broker.GetBroker("DEFAULT").CreateInstance("IDataObjectVerifier");
			verifier.LogLevel =  (int)VerificationLogLevels.VERIFICATION_LOG_ALL;
			verifier.DataDictionary = dicomDictionary;
			
			verifier.SetAcceptanceTolerance(false,false,false,false,false,true,false);
		
			// Only the presence of attributes is checked at this level. A false result is logged
			// as a non-recoverable error and turned into FailException.
			verifier.DataObjectCheckLevel = (int) VerificationLevels.VERIFY_PRESENCE;
			if (!verifier.VerifyDataObject( mppsObject))
			{
					string msg = "Verifier: "+mppsObject +" could not be verified.";
					Log.LogNonRecoverableError(LogEvent.mppsController, msg);
                    throw new FailException(msg);					
			}

		}
		#region IDICOMPMSController Members

		/// <value>The configuration data.</value>
		public IDataObject ConfigurationData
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
        #region IInParamsConfiguration members

        /// <value>The InParams data.</value>
        public IDataObject InParamsData
        {
            get
            {
                return inParamsData;
            }
            set
            {
                inParamsData = value;
            }
        }
        #endregion

		/// <param name="dataObjectFactory">The Dataobject Factory.</param>
		/// <returns>converted MPPSObject</returns>
		protected internal IDataObject ConvertMPPSObject(IDataObject mppsObject, IDataObjectFactory dataObjectFactory)
		{
			string converterType = null;
            IConversion converter = null ;
			// Get the configuration
			if (configurationData != null)
			{
                // The transfer settings are read as a nested data object. When the configuration
                // or these settings are absent, converterType stays null and the object is
                // returned unchanged.
                IDataObject transferSettings = (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData,
                    0x30010078, false);
                if (transferSettings != null)
                {
                    TransferSettings transferSettingsObject = new TransferSettings(transferSettings);
                    converterType = ConfigUtil.GetConfigStringValue(transferSettings, 0x30010003, false);
                }
				
				if(converterType != null)
				{
                    // The converter is created by its configured type name. If Factory returns
                    // null, only a warning is logged and the input object is returned without
                    // conversion.
                    converter = (IConversion)Factory.CreateInstance(converterType);
					if(converter != null)
					{
						// Set object factory for use within the converter, if required by the converter
						if (converter is IDataObjectFactoryCtl)
						{
							((IDataObjectFactoryCtl)converter).DataObjectFactory = dataObjectFactory;
						}

						if(LogEvent.mppsController.isOn)
						{
							Log.LogInfo(LogEvent.mppsController,"Start Converting mppsObject object using MPPS convertor: " + converterType);
						}
						
                        try
                        {
                            // Context data is handed over only when InParamsData was set and the
                            // converter implements IContextData. Otherwise the converter runs
                            // without context.
                            if (this.inParamsData != null && converter is IContextData)
                            {
                                ((IContextData)converter).ContextData = this.inParamsData;
                            }
                            mppsObject = converter.Convert(mppsObject);
                        }
                        catch(Exception e)
                        {
                            // Any exception from the converter is logged and wrapped in
                            // FailException, so callers see a single failure type.
                            Log.LogNonRecoverableError(LogEvent.mppsController, "Fails to Convert using external convertor: "+converterType, e);
                            throw new FailException("Error while processing with external processor", e);
                        }
					}
					else
					{
						Log.LogWarning(LogEvent.mppsController, "MPPS Converter is incorrectly configured.MPPS Object will not be converted");
					}
				}
				else
				{
					if(LogEvent.mppsController.isOn)
					{
						Log.LogInfo(LogEvent.mppsController, "MPPS Converter not configured");
					}
				}
			}
			 // Returns the converted object when a converter ran, otherwise the object that was
			 // passed in.
			 return mppsObject;
		}
	}
}
