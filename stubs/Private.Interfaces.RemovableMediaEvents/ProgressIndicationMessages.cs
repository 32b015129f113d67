// Stand-in for the platform's progress messages of a removable-media export (sub-status values shown to the user).
namespace Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents
{
    public enum ProgressIndicationMessages
    {
        Composing = 1,
        Writing = 2,
        ReTrying = 3,
        Rewriting = 4,
        Swiching = 5,
        MediaInsertionPrompt = 6,
        IsCompleted = 7,
    }
}
