/*
 * Supplies default settings for DICOM media handling as a property bundle. InitializeContents
 * fills named entries with fixed values, such as the DICOMDIR file name, compliance switches,
 * identifiers, the transfer syntax UID and the time resolution; other code reads them back by key.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media.Properties
{
	public class DICOMMediaNativeLevelBundle : PropertyBundle
	{
		//-----------------------------------------------------------------
		private void SetupNativeLevel()
		{
			this["dicomDirName"] = "DICOMDIR"; //Do not change!!
			this["rewriteDicomDirOnFileSetChange"] = false;
			string[] leaderArr = {"DICOM"}; //Do not change!!
			// Stored as an array, so the leader list can hold several entries even though only one
			// is set here.
			this["pathLeaderArray"] =  leaderArr;
			this["allowAbsentMetaHeader"] = false; //Do not change!!
			this["allowDuplicateSOPInstance"] = false; //Do not change!!
			this["strictDicomCompliance"] = true; //Do not change!!
			this["checkForFileMetaInfoVersion"] = true;
			this["equipmentDeviceSerialNumber"] =
                "2.4.46.678";
            this["implementationClassUID"] = "1.3.46.670589.5.2.10";
            this["transferSyntax"] = "1.2.840.10008.1.2.1";
			this["fileSetID"] = "ZENTEVIK MIP";
			this["modTypeAccuracy"] = 10; //Modification time resolution setting (in seconds)
		}

		//-----------------------------------------------------------------
		public override void InitializeContents()
		{
			SetupNativeLevel();
		}

	}
}
