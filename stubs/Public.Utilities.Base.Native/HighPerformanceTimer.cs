// Stand-in for the platform's high-resolution timer: measures the time between Start and Stop.
using System.Diagnostics;
using System.Globalization;

namespace Zentevik.EvvaVex.Public.Utilities.Base.Native
{
    public class HighPerformanceTimer
    {
        private readonly Stopwatch watch = new Stopwatch();

        public void Start() { watch.Reset(); watch.Start(); }
        public void Stop() { watch.Stop(); }
        public void Reset() { watch.Reset(); }

        /// <summary>The measured time in milliseconds.</summary>
        public double RunningMilli { get { return watch.Elapsed.TotalMilliseconds; } }

        /// <summary>The measured time in milliseconds as text, e.g. "12.345 ms".</summary>
        public string ElapsedMilliStr
        {
            get { return watch.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture) + " ms"; }
        }
    }
}
