// Stand-in for the HiPerfTimer library (namespace PAB), which the NuGet registry here does not serve:
// the members that YieldCurveModelCalculator calls, over System.Diagnostics.Stopwatch.
using System.Diagnostics;

namespace PAB {
    public class HiPerfTimer {
        private Stopwatch m_stopwatch = new Stopwatch();

        public void Start() {
            m_stopwatch.Restart();
        }

        public void Stop() {
            m_stopwatch.Stop();
        }

        // Seconds between the last Start and the following Stop.
        public double Duration {
            get { return m_stopwatch.Elapsed.TotalSeconds; }
        }
    }
}
