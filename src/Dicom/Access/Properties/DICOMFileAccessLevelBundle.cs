/*
 * Supplies the DICOM file-access defaults: InitializeContents runs SetupAccessLevel, which stores
 * each setting under its key in the bundle.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties
{
	public class DICOMFileAccessLevelBundle : PropertyBundle
	{
		private void SetupAccessLevel()
		{
			// 524288 bytes is 512 * 1024, sixteen times the 32 KiB chunk that the network and
			// removable-media bundles set.
			this["bulkDataChunkSize"] = 524288;
			this["addMetaGroupLengthAttributes"] = true;
			this["addDataGroupLengthAttributes"] = true;
			this["decodeValuesOnTheFly"] = false;
			this["lazyBulkDataEnabled"] = true;
            this["dicomHomeDir"] = @"c:\dicomfile";
            this["autoLoadMedia"] = false;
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
