/*
 * Extends the base data object verifier with one DICOM rule, run only after the base checks pass.
 * When both samples per pixel and photometric interpretation are present, monochrome and palette
 * values need 1 sample, RGB and YBR values need 3, and any other interpretation passes. A mismatch
 * is logged as a user-recoverable error, prefixed with the verifier settings, and fails
 * verification.
 */
using System.Globalization;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMDataObjectVerifier : DataObjectVerifier
	{
		private const uint SamplesPerPixelTag = 0x00280002;
		private const uint PhotometricInterpretationTag = 0x00280004;

		protected override bool VerifyDataAttributesIntegrity(IDataObject verifyObject)
		{
			if (!base.VerifyDataAttributesIntegrity(verifyObject))
			{
				return false;
			}
			return VerifyDICOMDataAttributesIntegrity(verifyObject);
		}

		private bool VerifyDICOMDataAttributesIntegrity(IDataObject verifyObject)
		{
			return VerifySamplesPerPixAndPhotoMetricInterpretation(verifyObject);
		}

		private bool VerifySamplesPerPixAndPhotoMetricInterpretation(IDataObject verifyObject)
		{
			// The values -1 and null mean "not present". If either attribute is missing, both keep
			// these values and the check passes.
			int spp = -1;
			string pmi = null;

			if (verifyObject.HasAttribute(SamplesPerPixelTag) &&
				verifyObject.HasAttribute(PhotometricInterpretationTag))
			{
				spp = DAIUtil.GetUInt16Value(verifyObject, SamplesPerPixelTag);
				pmi = DAIUtil.GetStringValue(verifyObject, PhotometricInterpretationTag);
			}
			if (!CheckSamplesPerPixAndPhotoMetricInterpretationValues(spp, pmi))
			{
				string message = "Invalid Values for SamplesPerPixel: " + spp + " and Photometric Interpretation: " + pmi;
				Log.LogUserRecoverableError(LogEvent.verifier, VerifierSettings() + message);
				return false;
			}
			return true;
		}

		private bool CheckSamplesPerPixAndPhotoMetricInterpretationValues(int theSamplesPerPixel, string thePhotometricInterpretation)
		{
			if (theSamplesPerPixel == -1 || thePhotometricInterpretation == null)
			{
				return true;
			}
	
			// Matching is exact and case-sensitive, so a value such as "rgb" matches no branch and
			// passes through to the final return true.
			if (string.Compare(thePhotometricInterpretation, "MONOCHROME1", false, CultureInfo.InvariantCulture) == 0 ||
				string.Compare(thePhotometricInterpretation, "MONOCHROME2", false, CultureInfo.InvariantCulture) == 0 ||
				string.Compare(thePhotometricInterpretation, "PALETTE COLOR", false, CultureInfo.InvariantCulture) == 0)
			{
				if (theSamplesPerPixel != 1)  {return false;}
			}
			else if (string.Compare(thePhotometricInterpretation, "RGB", false, CultureInfo.InvariantCulture) == 0 ||
				string.Compare(thePhotometricInterpretation, "YBR_FULL", false, CultureInfo.InvariantCulture) == 0 ||
				string.Compare(thePhotometricInterpretation, "YBR_FULL_422", false, CultureInfo.InvariantCulture) == 0 ||
				string.Compare(thePhotometricInterpretation, "YBR_PARTIAL_422", false, CultureInfo.InvariantCulture) == 0 ||
				string.Compare(thePhotometricInterpretation, "YBR_PARTIAL_420", false, CultureInfo.InvariantCulture) == 0	||
				string.Compare(thePhotometricInterpretation, "YBR_ICT", false, CultureInfo.InvariantCulture) == 0	||
				string.Compare(thePhotometricInterpretation, "YBR_RCT", false, CultureInfo.InvariantCulture) == 0	)
			{
				// For example, 1 sample with "RGB" fails and logs "Invalid Values for
				// SamplesPerPixel: 1 and Photometric Interpretation: RGB".
				if (theSamplesPerPixel != 3) {return false;}
			}
			return true;
		}
	}
}
