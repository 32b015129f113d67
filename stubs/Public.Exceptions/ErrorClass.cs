// Stand-in for the platform's classes of failure carried by FailException.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public enum ErrorClass
    {
        /// <summary>The caller's request or data do not fit (as opposed to a fault of the system).</summary>
        Correspondence = 1,
    }
}
