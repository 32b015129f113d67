/*
 * Turns a received storage-commitment N-EVENT-REPORT into two arrays of referenced SOP
 * class/instance UID pairs. The referenced SOP sequence of reportData goes to success. Only for
 * event type 2, the failed SOP sequence goes to failed. CopyUIDSequence sizes each destination
 * array and fills it with fresh data objects holding just the two UIDs. On each normal return both
 * success and failed have been initialized, at length zero when nothing was copied.
 */
using System;
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.DeviceAccess;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// The class encodes a DataObject(N-EVENT-REQUEST) in a StorageCommitResult2 data object
	/// </summary>
	public class DICOMStorageCommitEncoder
	{
		#region Methods: Public

		/// <summary>
		/// Encode the NEventResult to StorageCommitResult2
		/// </summary>
		/// <param name="reportRequest"></param>
		/// <param name="reportData"></param>
		/// <param name="success"></param>
		/// <param name="failed"></param>
		public static void Encode(IDataObject reportRequest, IDataObject reportData, IDataObjectArray success, IDataObjectArray failed)
		{
			string transactionUID = null;
			bool found = false;
			short eventTypeID = 0;
			// Decode the NEventResult
			eventTypeID = (short)DAIUtil.GetInt16Value(reportRequest, TypeID.DICOM_EVENT_TYPE_ID, ref found);
			// The transaction UID is read only for logging here and is not written to either
			// output array.
			transactionUID = DAIUtil.GetStringValue(reportRequest, TypeID.DICOM_TRANSACTION_UID);
			// This only logs, and only when both the event type and the UID are absent; processing
			// continues with eventTypeID left at 0, which reaches the default branch below unless
			// a referenced sequence is present.
			if (found == false && transactionUID == null)
				Log.LogNonRecoverableError(LogEvent.unknown, "N-EVENT_REPORT does not contain expected Attribute(s)");
			
			// Log the decoded object
			if (LogEvent.unknown.isOn)
			{
				Log.LogInfo(LogEvent.unknown, "***** START STORAGE COMIT RESULT");
				var trace = new StringBuilder();
				trace.Append("Transaction ID: "); trace.Append(transactionUID); Log.LogInfo(LogEvent.unknown, trace.ToString());
				trace = new StringBuilder();
				trace.Append("Event Type ID: "); trace.Append(eventTypeID); Log.LogInfo(LogEvent.unknown, trace.ToString());
			}
			
			var s = DAIUtil.GetDataObjectArrayValue(reportData, TypeID.DICOM_REF_SOP_SEQUENCE);
			if(s != null)
			{
				if (LogEvent.unknown.isOn) Log.LogInfo(LogEvent.unknown, "SUCCESS:");
				CopyUIDSequence(success, s);
			}
			else
			{
				// Without a success sequence, event type 2 (some instances failed, under the
				// storage commitment rules) is still valid and goes on to read the failed
				// sequence, while type 1 reports full success yet lists nothing, so it is treated
				// as an error.
				switch(eventTypeID)
				{
					case 2:
						success.Init(0);
						break;
					case 1:
						Log.LogNonRecoverableError(LogEvent.unknown, "N-EVENT_REPORT does not contain expected attribute(s)");
						success.Init(0);
						failed.Init(0);
						return;
					default:
						Log.LogNonRecoverableError(LogEvent.unknown, "N-EVENT_REPORT with unknown event type ID received");
						success.Init(0);
						failed.Init(0);
						return;
				}
			}

			// Only type 2 carries a failed list; for example 3 referenced items and 1 failed item
			// give success a length of 3 and failed a length of 1.
			if (eventTypeID == 2)
			{
				var f = DAIUtil.GetDataObjectArrayValue(reportData, TypeID.DICOM_FAILED_SOP_SEQUENCE);
				if (f != null)
				{
					if (LogEvent.unknown.isOn) Log.LogInfo(LogEvent.unknown, "FAILED:");
					CopyUIDSequence(failed, f);
				}
				else
				{
					Log.LogNonRecoverableError(LogEvent.unknown, "N-EVENT_REPORT does not contain expected Values(s)");
					failed.Init(0);
				}
			}
			else
				failed.Init(0);

			if (LogEvent.unknown.isOn) Log.LogInfo(LogEvent.unknown, "***** END STORAGE COMIT RESULT" + SystemConstants.eol);
		}

		#endregion

		#region Methods: Private, Static

		/// <summary>
		/// dstArray is sized to srcArray.Length before copying, so an item lacking either UID
		/// leaves its slot unassigned instead of shrinking the array; a NotPresentException ends
		/// the loop and leaves every later slot unassigned too.
		/// </summary>
		private static void CopyUIDSequence(IDataObjectArray dstArray, IDataObject[] srcArray)
		{
			int count = srcArray.Length;
			dstArray.Init(count);

			try
			{
				for (int i = 0; i < count; i++)
				{
					IDataObject s = srcArray[i];
					// Each copy is a new broker-created object initialized with the source item's
					// dictionary and holding only the two referenced UIDs.
					IDataObject d = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
					IDataDictionary dictionary = ((IGetDataDictionary)s).Dictionary;
					((IPkgDataObject)d).Init(null, dictionary);

					string refClass = DAIUtil.GetStringValue(s, TypeID.DICOM_REFERENCED_SOP_CLASS_UID);
					string refInst = DAIUtil.GetStringValue(s, TypeID.DICOM_REFERENCED_SOP_INSTANCE_UID);

					if (refClass != null && refInst != null)
					{
						((IDataObjectWriteAccess)d).SetString(TypeID.DICOM_REFERENCED_SOP_CLASS_UID, (ushort)ValueRepresentationCode.UI, -1, new string[] { refClass });
						((IDataObjectWriteAccess)d).SetString(TypeID.DICOM_REFERENCED_SOP_INSTANCE_UID, (ushort)ValueRepresentationCode.UI, -1, new string[] { refInst });
						if (LogEvent.unknown.isOn)
						{
							var trace = new StringBuilder();
							trace.Append("    "); trace.Append(refClass); trace.Append(":"); trace.Append(refInst); Log.LogInfo(LogEvent.unknown, trace.ToString());
						}
						dstArray[i] = d;
					}
					else
						Log.LogNonRecoverableError(LogEvent.unknown, "DataObjectArray does not contain expected Values(s)");
				}
			}
			catch (Public.Exceptions.NotPresentException e)
			{
				Log.LogNonRecoverableError(LogEvent.unknown, "DataObjectArray does not contain expected Values(s)", e);
			}
		}

		#endregion
	}
}
