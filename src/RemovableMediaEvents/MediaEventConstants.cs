namespace Zentevik.EvvaVex.Private.Connectivity.RemovableMediaEvents
{
    /// <summary>
    /// The kinds of media event a drive reports: a medium inserted (arrived) or ejected (removed).
    /// </summary>
    public static class MediaEventConstants
    {
        public const int DEVICE_EVENT_ARRIVED = 1;
        public const int DEVICE_EVENT_REMOVED = 2;
    }
}
