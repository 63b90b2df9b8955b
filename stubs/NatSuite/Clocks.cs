// Stand-in for NatSuite.Recorders.Clocks (NatCorder's clocks): timestamps in nanoseconds from a real clock.
using System.Diagnostics;

namespace NatSuite.Recorders.Clocks
{
    public interface IClock
    {
        long timestamp { get; }
    }

    public sealed class RealtimeClock : IClock
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public long timestamp => stopwatch.Elapsed.Ticks * 100L;
    }
}
