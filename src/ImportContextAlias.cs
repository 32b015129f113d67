// Dicom/Access/DICOMNetworkConnection implements IImportContext without importing the platform namespace that
// holds it (Private.Interfaces.Dicom); this alias names that one interface there.
global using IImportContext = Zentevik.EvvaVex.Private.Interfaces.Dicom.IImportContext;
