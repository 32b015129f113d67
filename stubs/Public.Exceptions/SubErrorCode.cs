// Stand-in for the platform's sub error codes that exceptions carry beside their error code.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class SubErrorCode
    {
        /// <summary>A delete hit an object that is protected (the caller may delete the oldest unprotected one instead).</summary>
        public const int DELETE_IN_PROTECTED = 0x0201;
    }
}
