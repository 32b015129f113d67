// Repository/Performer/TransferPerformerDelegate calls NativeUtilities.Copy (a class of the platform namespace
// Private.Base.Utilities.NativeUtilities) by the namespace's last name; this alias names that namespace.
global using NativeUtilities = Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities;
