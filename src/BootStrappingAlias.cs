// Some files (Acrnema/Access/MODDecoder, Dicom/Access/DICOMAccessLevelConnection, DICOMNetworkConnection,
// Dicom/Piim/DORLELIOFrameCodec) name the platform settings store as "BootStrapping.Wall" from inside the
// Connectivity namespaces; this alias makes that name the platform's Private.Base.Utilities.BootStrapping.
global using BootStrapping = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
