namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities
{
    /// <summary>
    /// A repository, connection or stream that is told the id of the session store its work
    /// belongs to.
    /// </summary>
    public interface ISessionID
    {
        string SessionID { get; set; }
    }
}
