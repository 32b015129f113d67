/*
 * Sets the single key homeDir when InitializeContents runs.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties
{
	public class MultiFormatAccessLevelBundle : PropertyBundle
	{
	    private void SetupAccessLevel()
		{
            // The temp path is read from SystemConstants at the moment the bundle is initialized.
            this["homeDir"] = SystemConstants.tempPath;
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
