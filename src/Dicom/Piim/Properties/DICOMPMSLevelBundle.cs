/*
 * A property bundle whose contents are a fixed set of size-estimation settings, filled in when the
 * bundle is initialised.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using System.Text;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim.Properties
{
    public class DICOMPMSLevelBundle : PropertyBundle
    {
        private void SetupDORLELIOLevel() {
            this["sizeEstimationPolicy"] = new StringBuilder("SERIES").ToString();
            this["assumedNonBulkSize"] = 4000;
            this["assumedPixelDataSize"] = 1048576L;
            this["estimationMargin"] = 2;
        }

        /// <summary>
        /// Fills the bundle with the level defaults on each call.
        /// </summary>
        public override void InitializeContents() {
            SetupDORLELIOLevel();
        }
    }
}
