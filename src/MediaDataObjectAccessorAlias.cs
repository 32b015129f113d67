// Dicom/NativeModel/Media/DICOMMediaDataObjectManager uses DICOMMediaDataObjectAccessor without importing the namespace
// that holds it (Dicom.Access); this alias names that one class there.
global using DICOMMediaDataObjectAccessor = Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMMediaDataObjectAccessor;
