// Stand-in for the platform's failure codes carried by FailException.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public enum ErrorCode
    {
        InsufficientDataInput = 0x0101,
        InvalidDataInputInvalidReference = 0x0102,
    }
}
