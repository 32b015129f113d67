// Stand-in for the platform's error report of an exception: the error code it carries.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public interface IErrorReport
    {
        int ErrorCode { get; }
    }
}
