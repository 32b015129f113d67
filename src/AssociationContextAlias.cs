// Repository/Performer/TransferPerformerDelegate uses IDICOMAssociationContext without importing the namespace that
// holds it (Connectivity.Interfaces.Dicom.NativeModel.Network); this alias names that one interface there.
global using IDICOMAssociationContext = Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network.IDICOMAssociationContext;
