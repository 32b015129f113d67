// The DIMSE controllers of Dicom/NativeModel/Network (also those not derived from DICOMNativeBase) name the
// command constants of DICOMNativeBase (DICOM_COMMAND_FIELD, DICOM_N_ACTION_RQ, ...) without qualifying them.
global using static Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network.DICOMNativeBase;
