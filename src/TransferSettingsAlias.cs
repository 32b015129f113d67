// Dicom/NativeModel/Media/DICOMMediaReadWriteController (like other users of TransferSettings) imports the platform's
// Config utilities but not the namespace that holds the transfer settings; this alias names that one class there.
global using TransferSettings = Zentevik.EvvaVex.Private.Base.Utilities.Repository.TransferSettings;
