/*
 * Static helpers shared by the N-service requesters: one decides from a command's data set type
 * whether a data set follows it, and the other logs how long send and receive took.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Metrics;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	public class DICOMNServiceUtil
	{
		/// <summary>
		/// Private, so the class is used only through its static members.
		/// </summary>
		private DICOMNServiceUtil()
		{
		}

		/// <summary>
		/// The status taken for a response that carries none (0xC000: the response cannot be
		/// understood).
		/// </summary>
		public const ushort INVALID_DICOM_RESPONSE = 0xC000;

		/// <summary>
		/// Returns false both for NO_DATASET and when the data set type is missing, logging the
		/// missing case; any other value means a data set follows.
		/// </summary>
		public static bool CommandHasDataSet(IDataObject commandObject)
		{
			bool exist = false;
			ushort val = commandObject.GetUInt16Value(DICOMNativeBase.DICOM_COMMANDGROUP_DATA_SET_TYPE, ref exist);
			if (!exist)
			{
				Log.LogNonRecoverableError(LogEvent.unknown, "Received illegal command with no DICOM_COMMANDGROUP_DATA_SET_TYPE");
				return false;
			}
						
			return !(val == (ushort)DICOMMessageFlags.NO_DATASET);
		}

		public static void LogTiming(string context, System.DateTime startSend, System.DateTime endSendstartReceive, System.DateTime endReceive)
		{
			if (! LogEvent.protocolTiming.IsOn)
				return;
			
			// Both differences are in DateTime ticks of 100 ns, so dividing by 10,000,000 gives
			// seconds; for example, 2,500,000 ticks becomes 0.25 s.
			double msecoffsetSendRecord = endSendstartReceive.Ticks - startSend.Ticks;
			double msecoffsetReceiveRecord = endReceive.Ticks - endSendstartReceive.Ticks;

			System.Text.StringBuilder diagnostic = new System.Text.StringBuilder(200);
			diagnostic.Append(context).Append(": send in ").Append(Format.SecMsecNsec(msecoffsetSendRecord / 10000000.0));
			diagnostic.Append("; wait-and-received after ").Append(Format.SecMsecNsec(msecoffsetReceiveRecord / 10000000.0));
			diagnostic.Append(" (total ").Append(Format.SecMsecNsec((msecoffsetSendRecord + msecoffsetReceiveRecord) / 10000000.0)).Append(")");
			Log.LogInfo(LogEvent.protocolTiming, diagnostic.ToString());
		}
	}
}
