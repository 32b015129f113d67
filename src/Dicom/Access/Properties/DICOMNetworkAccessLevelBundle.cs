/*
 * Supplies the DICOM network defaults, stored under their keys when InitializeContents runs;
 * unlike the file and removable-media bundles, lazy bulk data is off here.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties
{
	public class DICOMNetworkAccessLevelBundle : PropertyBundle
	{
		private void SetupAccessLevel()
		{
			this["sendThresholdStreamBuffer"] = 32 * 1024;
			// 34816 bytes, which is 2 KiB above the 32768-byte send threshold; the default buffer
			// size below uses the same value.
			this["highLimitStreamBufferSize"] = 32 * 1024 + 2 * 1024;
			this["streamBufferMaxSend"] = 64 * 1024;
			this["defaultStreamBufferSize"] = 32 * 1024 + 2 * 1024;
			this["bulkDataChunkSize"] = 32 * 1024;
			this["addCmdGroupLengthAttributes"] = true;
			this["addDataGroupLengthAttributes"] = true;
			this["decodeValuesOnTheFly"] = false;
			this["lazyBulkDataEnabled"] = false;
		}

		//
		// PropertyBundle INTERFACE
		//

		public override void InitializeContents()
		{
			SetupAccessLevel();
		}
	}
}
