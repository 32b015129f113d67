// Stand-in for the platform's sub-status codes of a removable-media export that the user is told about in a message box.
namespace Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents
{
    public enum MessageBoxSubStatusCode
    {
        InternalError = 101,
        ExportInProgress = 102,
        RemovableMediaInUse = 103,
        UnableToComposeInternal = 104,
    }
}
