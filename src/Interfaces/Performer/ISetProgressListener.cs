namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
    /// <summary>
    /// A worker (for example a data object output stream) that reports its progress to a
    /// listener handed to it.
    /// </summary>
    public interface ISetProgressListener
    {
        IProgressListener ProgressListener { set; }
    }
}
