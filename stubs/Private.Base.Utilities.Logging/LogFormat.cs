// Stand-in for the platform's log text helpers.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
    public static class LogFormat
    {
        /// <summary>The full class name of the object, "null" for none.</summary>
        public static string ClassName(object value)
        {
            return value == null ? "null" : value.GetType().FullName;
        }
    }
}
