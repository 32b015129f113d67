/*
 * Supplies the removable-media defaults when InitializeContents runs: the same keys as file access
 * with a 32 KiB bulk data chunk, but without a home directory or media auto-load key.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties
{
	public class DICOMRemovableMediaAccessLevelBundle : PropertyBundle
	{
		private void SetupAccessLevel()
		{
			this["bulkDataChunkSize"] = 32 * 1024;
			this["addMetaGroupLengthAttributes"] = true;
			this["addDataGroupLengthAttributes"] = true;
			this["decodeValuesOnTheFly"] = false;
			this["lazyBulkDataEnabled"] = true;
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
