using System;
using System.IO;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;

using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DeviceAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// The DICOMStorageCommitSCU class sends a Storage Commit N-ACTION-RQ to a remote SCP system[ie. Acquisition System, Archive System ...].
	/// When the class tries to send the request it sends the request to an extended network connection with the
	/// Abstract syntax as Transfer Role.
	/// The DICOMStorageCommitSCU class listens for the result of the storage commit on the same connection.
	/// </summary>
	public class DICOMStorageCommitSCU : IDICOMController, IStorageCommit
	{
        #region Attributes: Constant

        /// <summary>
        /// Action type 1 requests storage commitment; Commit also reports result values derived
        /// from it, 0 and 2.
        /// </summary>
        public const int DICOM_ACTION_STORAGE_COMMIT = 1;

        #endregion

        private IDICOMConnection connection;
		private IDataObject configurationData;
		private IDataDictionary dictionary;
		private int timeout;

        #region Constructors

        public DICOMStorageCommitSCU()
		{
			// Starts at -1, meaning no event report is awaited after the action response unless a
			// timeout is set.
			timeout = -1;
		}
		#endregion

		#region Properties

		#region Implementation of IDICOMController

		/// <summary>
		///  connection to SCP system
		/// </summary>
		public virtual IDICOMConnection Connection
		{
			get { return connection; }
			set { connection = value; }
		}

		/// <summary>
		///  configuration data holding some control attributes
		/// </summary>
		public virtual IDataObject ConfigurationData
		{
			get { return configurationData; }
			set { configurationData = value; }
		}

		/// <summary>
		///  dictionary of the VR's expected for data
		/// </summary>
		public virtual IDataDictionary Dictionary
		{
			get { return dictionary; }
			set { dictionary = value; }
		}

		/// <summary>
		///  timeout in seconds (note: 0==infinite, -1=no confirmation/response expected)
		/// </summary>
		public virtual int Timeout
		{
			get { return timeout; }
			set
			{
				timeout = value;
				((DICOMNetworkConnection)connection).TimeoutSeconds = value;
			}
		}
		#endregion

		#endregion

		#region Methods: Public

		/// <summary>
		/// Send a storage commit action to a remote application entity ie.SCP
		/// As an action reply and additional event report is send with a transaction UID
		/// and a list of succeeded sop class and sop instance UIDs.
		/// If the storage for some instances is failed, a list with all failed sop class
		/// and sop instance UIDs is given.
		/// </summary>
		/// <param name="requestArray"></param>
		/// <param name="transactionUID"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public virtual IDataObject Commit(IDataObject[] requestArray, string transactionUID, out int result)
		{
			// Result starts at 1 and keeps that value on every early return that does not set it
			// to 0.
			result = DICOM_ACTION_STORAGE_COMMIT;

			// Create a storage commit request
			DICOMNServiceDataObject request = CreateActionIOD(requestArray, transactionUID);
			// Fixed UIDs of the Storage Commitment Push Model SOP class and its well-known
			// instance.
			string sopClassUID = "1.2.840.10008.1.20.1";
			string sopInstanceUID = "1.2.840.10008.1.20.1.1";

			request.SOPClassUID = sopClassUID;
			request.SOPInstanceUID = sopInstanceUID;

			// Send the storage commit action and get the response
			var action = new DICOMNActionSCU();

			// Applies the N-ACTION specific timeout from the configuration before the action is
			// sent.
			DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, (ushort)CommandFields.DICOM_N_ACTION_RQ);

			action.Connection = connection;
			action.Dictionary = dictionary;
			action.ActionTypeID = DICOM_ACTION_STORAGE_COMMIT;
			action.Action(request);

			// Evaluate the response status
			ushort status = action.ResponseStatus;
			
			// Any non-zero N-ACTION status is treated as failure here, including warning statuses.
			if (status != 0)
			{
				Log.LogNonRecoverableError(LogEvent.unknown, "N-ACTION-RESPONSE received is an error Status=0x" + Convert.ToString(status, 16));
				return null;
			}

			// With timeout -1 a successful action response is final: result 0 and no data.
			if(timeout == -1)
			{
				result = 0;
				return null;		// no connfirmation expected
			}

			// We receive the Event report confirmation
			IDICOMNEventReportSCU eventReportSCU = null;

			try
			{
				eventReportSCU = ReceiveNEventReportRequest();
				if (eventReportSCU == null)
					return null;
			}
			catch(NoConnectionException noConEx)
			{
				// A dropped association is not an error: result 0 tells the caller the result may
				// come later on another connection.
				Log.LogWarning(LogEvent.unknown, "Connection with SCP is not present.( may be association is aborted by peer).", noConEx);
				result = 0;
				return null;
			}
			catch(IOException ex)
			{
				// An IOException is taken as the read timing out; result 0 as well.
				Log.LogInfoAlways(LogEvent.unknown, "Result not received within timeout, SCP must send the result over another connection", ex);
				result = 0;
				return null;
			}

			IDataObject request1 = eventReportSCU.NEventReportRequest;
			bool found = false;
			int eventTypeID = DAIUtil.GetUInt16Value(request1, TypeID.DICOM_EVENT_TYPE_ID, ref found);

			if (!found)
			{
				Log.LogWarning(LogEvent.unknown, "N-EVENT_REPORT does not contain DICOM_EVENT_TYPE_ID");
				return null;
			}

			// Event type 2 keeps result 1; any other event type sets result to 2, with the report
			// data returned either way.
			if (eventTypeID == 2)
				return eventReportSCU.NEventReportData;

			result = DICOM_ACTION_STORAGE_COMMIT + 1;
			return eventReportSCU.NEventReportData;
		}
		#endregion

		#region Methods: Pivate

		private IDICOMNEventReportSCU ReceiveNEventReportRequest()
		{
			IDataObject commandSetDataObject = null;
			IDataObject moduleDecodedObject = null;

			// Receive the first datasets until we receive a command to send event report, ignore intermediate primitives like A-RELEASE-RQ etc.
			bool receivedEventReportRQ = false;
			// Keeps reading until an N-EVENT-REPORT-RQ arrives; other commands are logged and
			// discarded, and there is no limit on how many are skipped.
			while (receivedEventReportRQ == false)
			{
				// Fresh objects each pass so fields from a skipped message cannot leak into the
				// one that is processed.
				commandSetDataObject = new DICOMDataObject();
				moduleDecodedObject = new DICOMDataObject();
				((IPkgDataObject)commandSetDataObject).Init(null, dictionary);
				((IPkgDataObject)moduleDecodedObject).Init(null, dictionary);
				((IDataObjectInput)connection).ReadDataObject((IDataObjectModify)commandSetDataObject);

				bool found = false;

				// 0x0101 means no data set follows; any other value means a data set is read
				// before the next command.
				int type = DAIUtil.GetUInt16Value(commandSetDataObject, (uint)CommandFields.DICOM_COMMANDGROUP_DATA_SET_TYPE, ref found);

				// argument not present or value not in range [0x0101]
				if (found == false)
				{
					Log.LogWarning(LogEvent.Internal, "Received object does not contain expected Attribute:DICOM_COMMANDGROUP_DATA_SET_TYPE");				
					return null;
				}

				// There is a module data set further defining the action activity request
				if (type != 0x0101)
				{
					((IDataObjectInput)connection).ReadDataObject((IDataObjectModify)moduleDecodedObject);
				}

				// Check whether the service command is an N-EVENT-RESULT
				found = false;
				int responseCommand = DAIUtil.GetUInt16Value(commandSetDataObject, (uint)CommandFields.DICOM_COMMAND_FIELD, ref found);

				// argument not present or value not in range [0x0186]
				if (found == false)
				{
					Log.LogWarning(LogEvent.Internal, "Received object does not contain expected Attribute:DICOM_COMMAND_FIELD");				
					return null;
				}

				if (responseCommand == (ushort)DICOMCommand.DICOM_N_EVENT_REPORT_RQ)
					receivedEventReportRQ = true;			
				else 
					Log.LogWarning(LogEvent.Internal, "While waiting for the Storage Commit result, I received a [" + responseCommand + "] instead of an N-EVENT-RQ");			
			}
			
			// Create a DICOMNEventReportSCU object to process the received event report
			IDICOMNEventReportSCU  eventReportSCU = new DICOMNEventReportSCU();

			// The N-EVENT-REPORT timeout is set before the report is processed, replacing the
			// N-ACTION one.
			DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, (ushort)CommandFields.DICOM_N_EVENT_REPORT_RQ);

			((IDICOMController)eventReportSCU).Connection = connection;
			((IDICOMController)eventReportSCU).Dictionary = dictionary;
			// Process is handed the command and data set already read, so the connection is not
			// read from again here.
			eventReportSCU.Process(commandSetDataObject, moduleDecodedObject);			

			return eventReportSCU;
		}
		/// <summary>
		/// CreateActionIOD creates a DICOM_ACTION_STORAGE_COMMIT action INFORMATION OBJECT DEFINITION
		/// </summary>
		/// <param name="objectArray"></param>
		/// <param name="transactionUid"></param>
		/// <returns></returns>
		private DICOMNServiceDataObject CreateActionIOD(IDataObject[] objectArray, string transactionUid)
		{
			DICOMNServiceDataObject iod = new DICOMNServiceDataObject();
			iod.Init(null, dictionary);

			// Add the TransactionUID
			DataItemsFactoryUtil.SetIString(iod, TypeID.DICOM_TRANSACTION_UID, transactionUid);

			// Add the referenced sop sequence items
			try
			{
				// A null array throws NullReferenceException here, which the catch below does not
				// handle.
				int n = objectArray.Length;
				IDataObjectArray seqItems = new DICOMDataObjectArray();
				seqItems.Init(n);

				for(int i=0; i<n; i++)
				{
					IDataObject seqItem = new DICOMDataObject();
					((IPkgDataObject)seqItem).Init(null, dictionary);

					IDataObject original = objectArray[i];
					string classUID    = DAIUtil.GetStringValue(original, TypeID.DICOM_REFERENCED_SOP_CLASS_UID);
					string instanceUID = DAIUtil.GetStringValue(original, TypeID.DICOM_REFERENCED_SOP_INSTANCE_UID);

					// Every item needs both UIDs; one missing item stops the whole request, rather
					// than sending a sequence with gaps.
					if(classUID != null && instanceUID != null)
					{
						DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)seqItem, TypeID.DICOM_REFERENCED_SOP_CLASS_UID, classUID);
						DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)seqItem, TypeID.DICOM_REFERENCED_SOP_INSTANCE_UID, instanceUID);
						seqItems[i] = seqItem;
					}
					else
						throw new NotPresentException("Given objects do not contain necessary attributes");
				}
			
				iod.SetAttributeValue(TypeID.DICOM_REF_SOP_SEQUENCE, ((ushort)ValueRepresentationCode.SQ), -1, seqItems);
			}
			catch (NotPresentException e)
			{
				Log.LogStackTrace(LogEvent.Internal, e);
				// Wrapped as a plain Exception, so callers cannot catch it as NotPresentException.
				throw new Exception("Given objects do not contain necessary attributes", e);
			}

			return iod;
		}
		#endregion
	}
}
