using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace solbeto.Helper
{
    /// <summary>
    /// Timing diagnostics for the AI camera path, switched on by the classifier setting's
    /// enableDiagnostics. While off, every call returns at once. While on, counters and timing
    /// samples (count, total, min, max in ms) are kept per name, and events go to the log.
    /// </summary>
    public static class AICameraDiagnostics
    {
        public static volatile bool Enabled;

        /// <summary>
        /// Stopwatch timestamp of the last frame publish, read to time publish-to-dispatch.
        /// </summary>
        public static long LastPublishTicks;

        private static readonly ConcurrentDictionary<string, long> Counters = new ConcurrentDictionary<string, long>();
        private static readonly ConcurrentDictionary<string, SampleStats> Samples = new ConcurrentDictionary<string, SampleStats>();

        public static long Ticks => Stopwatch.GetTimestamp();

        public static double ToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        public static void Count(string name)
        {
            if (!Enabled || name == null) return;
            Counters.AddOrUpdate(name, 1, (_, n) => n + 1);
        }

        public static void Sample(string name, double value)
        {
            if (!Enabled || name == null || double.IsNaN(value)) return;
            Samples.GetOrAdd(name, _ => new SampleStats()).Add(value);
        }

        public static void SampleSince(string name, long startTicks)
        {
            if (!Enabled) return;
            Sample(name, ToMs(Ticks - startTicks));
        }

        public static void Event(string name, string detail = null)
        {
            if (!Enabled) return;
            Serilog.Log.Information("[AICameraDiagnostics] {0} {1}", name, detail ?? "");
        }

        private sealed class SampleStats
        {
            private readonly object _gate = new object();
            public long Count;
            public double Total;
            public double Min = double.MaxValue;
            public double Max = double.MinValue;

            public void Add(double value)
            {
                lock (_gate)
                {
                    Count++;
                    Total += value;
                    if (value < Min) Min = value;
                    if (value > Max) Max = value;
                }
            }
        }
    }
}
