// Stand-in for the platform's status codes of a removable-media export job (EPartial: only part of the selection was written).
namespace Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents
{
    public enum StatusCodes
    {
        EPartial = 2,
    }
}
