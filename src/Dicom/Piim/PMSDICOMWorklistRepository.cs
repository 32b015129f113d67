using System;
using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Types;

using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{	
	// <summary>
	// This class is derived from the DORLELIO DICOM Data Repository class and implements
	// the driver neutral interface.
	// It is responsible to accept the initialization!
	// </summary>

    public class PMSDICOMWorklistRepository : PMSDICOMDataRepository
    {
        #region Public methods

        public PMSDICOMWorklistRepository()
        {
            // The context is set in the constructor so that it already exists when
            // SetupDataDictionary uses the broker.
            BrokerContext = "DORLELIO_DICOM_RIS_SCU";
        }

        // <summary>
        // Initializes the object after creation. This contains the repository definition.
        // This is NOT the configuration data, those are in the DataDictionary. Though it does
        // also contain the logic to set up the accessable DataDictionary
        // </summary>
        // <param name="initData">Contains the partly filled repository object.</param>
        // <exception cref="System.ArgumentException" />
        public override void Init(IDataObject initData)
        {
            // Double Init is not allowed.
            IDataObject configData = ConfigurationData;
            // Initializing again with the same object is allowed; only a different object is
            // rejected.
            if ((configData != null) && (configData != initData))
            {
                throw new FailException(LogFormat.ClassName(this) + "has already been initialized with a different identity.");
            }
			
            // Checked after the identity check, so passing null after a successful Init reports a
            // different identity.
            if (initData == null)
            {
                throw new FailException(LogFormat.ClassName(this) + " initialization with incomplete data.");
            }
			
            ConfigurationData = initData;
        }
        #endregion

        #region Private properties

        /// <summary>
        /// The queryable definitions taken from the configuration data
        /// </summary>
        private IDataObject[] QueryableDefinition
        {
            get
            {
                // Read from configuration on every access; nothing is cached.
                IDataObject[] dataDefinition = DAIUtil.GetDataObjectArrayValue(ConfigurationData, (uint)DORLELIOConstant.DORLELIO_DATADEF_QUERYABLE_ORGAN);
                if (LogEvent.repository.isOn && dataDefinition != null)
                {
                    Log.LogInfo(LogEvent.repository, "Queriable Definition: " + dataDefinition);

                }
                return dataDefinition;
            }
        }
        #endregion

        #region Overriden methods

        /// <summary>
        /// Sets up the data dictionary for the worklist repository
        /// </summary>
        protected override void SetupDataDictionary()
        {
            // Access a DataDictionaryFactory via the broker using the configuration of
            // the repository... that means, we need to know (and use) the dictionary
            // type during instantiation.
            dataDictionaryFactory = (IGetDataDictionary)Broker.GetBroker(BrokerContext).CreateInstance(typeof(IGetDataDictionary).Name);
            // if the context provides a method to instruct the factory to use a set of method files

            // Retrieve the dictionaries to be used for this particular repository           
            // this might be specific for different contexts (dorlelio-repository configured as store, file, media ,cd, dicom...)

            // if the DataDictionaries are located in special files a IDataDictionaryFactoryCtl instance is required
            // and also a corresponding method call "UseDataDictionaryIndexFile" to specify the location...the call must
            // directly preceed the call dataDictionaryFactory.Dictionary
            string dictionaryLocation = null;
            if (ConfigurationData != null)
            {
                // The location is optional; when it is missing the factory uses its default
                // dictionaries.
                dictionaryLocation = ConfigUtil.GetConfigStringValue(ConfigurationData, (uint)DORLELIOConstant.DORLELIO_DATADEFINITION_FILE_SET_LOCATION, false /* not a mandatory tag */); 
            }

            if (dataDictionaryFactory is IDICOMDataDictionaryFactory)
            {
                IDataObject[] querableElements = QueryableDefinition;
                IDataObjectArray systemData = (IDataObjectArray)ConfigUtil.GetAttributeValueInParent(ConfigurationData, "System", (uint)DORLELIOConstant.DORLELIO_SYSTEM_RIS_AETITLE, false /* not mandatory*/);
                IDataObject[] storableElements = null;
                if (systemData != null)
                {
                    // The range uses inclusive bounds from 0 to NrOfElements - 1, which returns
                    // all elements.
                    storableElements = systemData.GetElementsRange(0, systemData.NrOfElements - 1);
                }

                ((IDICOMDataDictionaryFactory) dataDictionaryFactory).InitNetwork(querableElements, storableElements);
                if (dataDictionaryFactory is IDICOMNetworkDataDictionaryFactory)
                {
					// only need Modality Worklist Information Model here
                    IOrderedCollection supportedSOPs = Factory.CreateIOrderedCollection();
                    // Only the Modality Worklist FIND SOP class is offered, because this
                    // repository only performs worklist queries.
                    supportedSOPs.Add("1.2.840.10008.5.1.4.31");    // Modality Worklist Information Model - FIND
                    ((IDICOMNetworkDataDictionaryFactory) dataDictionaryFactory).SupportedSOPs = supportedSOPs;
                }
            }

            // The index-file call must come directly before the Dictionary read below, so
            // no other factory call may be placed between them.
            if (dictionaryLocation != null && dataDictionaryFactory is IDataDictionaryFactoryCtl)
            {
                ((IDataDictionaryFactoryCtl) dataDictionaryFactory).UseDataDictionaryIndexFile(dictionaryLocation);
            }

            // An existing dictionary is kept, so calling this again does not replace the factory's
            // dictionary or its configuration.
            if (dataDictionary == null)
            {
                dataDictionary = dataDictionaryFactory.Dictionary;
                ((IMultiDataDictionary) dataDictionary).PrimaryConfigurationData = ConfigurationData;
            }
            else
            {
                if (LogEvent.repositoryConnection.isOn)
                {
                    Log.LogInfo(LogEvent.repositoryConnection, "DORLELIO data dictionary was already created");
                }
            }
        }
        #endregion
    }
}
