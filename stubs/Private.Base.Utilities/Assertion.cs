// Stand-in for the platform's assertion helper: a failed assertion raises a FailException with the given message.
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class Assertion
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new FailException("Assertion failed: " + message);
            }
        }
    }
}
