// Stand-in for the platform's metrics formatting: a duration in seconds as seconds, milliseconds and microseconds.
using System.Globalization;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Metrics
{
    public static class Format
    {
        /// <summary>For example 1.0025 gives "1 s 2 ms 500 us".</summary>
        public static string SecMsecNsec(double seconds)
        {
            long micro = (long)System.Math.Round(seconds * 1000000.0);
            long s = micro / 1000000;
            long ms = micro / 1000 % 1000;
            long us = micro % 1000;
            return s.ToString(CultureInfo.InvariantCulture) + " s " + ms.ToString(CultureInfo.InvariantCulture) + " ms " + us.ToString(CultureInfo.InvariantCulture) + " us";
        }
    }
}
