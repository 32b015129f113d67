namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    /// <summary>
    /// Called by the removable media service with a RemovableMediaEventArgs telling whether a medium was
    /// inserted into or ejected from the drive of a repository.
    /// </summary>
    public delegate void RemovableMediaEventHandler(object sender, System.EventArgs eventArgs);
}
