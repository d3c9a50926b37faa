using System;
using System.Diagnostics;

namespace BRASATEC.Diagnostics.Core
{
    /// <summary>
    /// Times a block of work and writes the elapsed time to the trace listeners.
    /// </summary>
    public class TraceTimer : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private bool _finished;

        /// <summary>
        /// With traceStart set, the start of the work is traced as well.
        /// </summary>
        public TraceTimer(string name, bool traceStart)
        {
            _name = name;
            if (traceStart)
            {
                Trace.WriteLine($"{_name}: started");
            }
        }

        /// <summary>
        /// Traces the elapsed time once; later calls and Dispose do nothing more.
        /// </summary>
        public void Finish()
        {
            if (!_finished)
            {
                _finished = true;
                _stopwatch.Stop();
                Trace.WriteLine($"{_name}: {_stopwatch.Elapsed.TotalMilliseconds:F0} ms");
            }
        }

        public void Dispose()
        {
            Finish();
        }
    }
}
