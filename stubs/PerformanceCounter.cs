// Stand-in for System.Diagnostics.PerformanceCounter (Windows' performance counters; the package
// throws off Windows). It serves the one counter the service asks for, ("Processor",
// "% Processor Time", "_Total"), from the "cpu" line of /proc/stat.
using System;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter : IDisposable
    {
        private long lastBusy;
        private long lastTotal;

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
        }

        /// <summary>
        /// The busy share of all CPUs, in percent, since the previous call; 0 on the first.
        /// </summary>
        public float NextValue()
        {
            // cpu user nice system idle iowait irq softirq steal (guest time is inside user)
            var fields = File.ReadLines("/proc/stat").First()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            var total = fields.Sum();
            var busy = total - fields[3] - fields[4];

            var first = lastTotal == 0;
            var busyDelta = busy - lastBusy;
            var totalDelta = total - lastTotal;
            lastBusy = busy;
            lastTotal = total;
            return first || totalDelta <= 0 ? 0f : 100f * busyDelta / totalDelta;
        }

        public void Dispose()
        {
        }
    }
}
