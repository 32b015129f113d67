/*
 * Builds the DICOM client connection used to query a worklist repository under the "DICOM_RIS_SCU"
 * broker context. After the base class sets up its factories and the association,
 * InitializeFindSCU looks for one specific SOP class UID among the negotiated ones. When it finds
 * that UID, it returns a configured DICOMFindWorklistSCU. Otherwise it returns null.
 */
#region Namespaces

using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	public class DICOMWorklistRepositorySCUConnection : DICOMNetworkDataRepositorySCUConnection
	{
		#region Constructor

		public DICOMWorklistRepositorySCUConnection()
		{
			formatClassName = ToString();
			// Set before the log line below, so the logged context is this value and not whatever
			// the base constructor left.
			BrokerContext = "DICOM_RIS_SCU";
			if (LogEvent.dicomConnection.isOn)
			{
				Log.LogInfo(LogEvent.dicomConnection, formatClassName + " instantiated, context " + BrokerContext);
			}
		}

		#endregion

		#region DICOMConnectionBase implementation

		protected internal override void InitializeFactories()
		{
			base.InitializeFactories();
            // Base initialization must run first so expressionFactory exists. Factories that don't
            // implement IConfiguration get no configuration data.
            if (expressionFactory is IConfiguration)
			{
				((IConfiguration)expressionFactory).ConfigurationData = configurationData;
			}
		}

		#endregion

		#region DICOMSCUConnectionBase Implementation

		/// <summary>
		/// Initialize worklist Find SCU routines
		/// </summary>
        protected internal override IDICOMController InitializeFindSCU()
		{
			// A failed association returns null without scanning for SOP classes.
			if (! VerifyAssociation())
			{
				return null;
			}
			IList commonSOPs = AssociatedSOPs;
			for (int index = 0; index < commonSOPs.Count; index++)
			{
				string commonSOP = (string)commonSOPs[index];
                // The first match returns straight away, so duplicate entries in the list do no
                // harm.
                if (commonSOP.Equals("1.2.840.10008.5.1.4.31"))
				{
					DICOMFindWorklistSCU scuService = new DICOMFindWorklistSCU();
					SetCommandSpecificTimeout(connection, configurationData, 32u);
					scuService.Connection = connection;
					// The cast throws InvalidCastException if the dictionary factory lacks
					// IDICOMGetDataDictionary.
					scuService.Dictionary = ((IDICOMGetDataDictionary)dictionaryFactory).RootModelDictionary;
					if (intermediateQueryResultMode)
					{
						scuService.SetIntermediateQueryResultMode();
					}
					return scuService;
				}
			}
			// Reached only when no negotiated SOP class matched, including when the list is empty.
			LogAETitles(" have NO commonly supported Find SOP Classes.");
			return null;
		}

		#endregion
	}
}
