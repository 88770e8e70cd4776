using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// Turns ping samples into per-target statistics, and those into the connection quality that the
/// tray icon shows.
/// </summary>
public static class StatsAggregator
{
    /// <summary>
    /// Loss above this percentage makes the connection degraded; the window's card turns orange
    /// past it too.
    /// </summary>
    public const double DegradedLossPercent = 5;

    /// <summary>
    /// Only the samples of the given target count; they are expected oldest first, since jitter and
    /// outages follow their order.
    /// </summary>
    public static TargetStats Compute(string target, IEnumerable<PingSample> samples)
    {
        List<PingSample> own = samples.Where(s => s.Target == target).ToList();
        List<double> latencies = own.Where(s => s.Success && s.LatencyMs.HasValue).Select(s => s.LatencyMs!.Value).ToList();
        int failed = own.Count(s => !s.Success);

        // An outage is a run of consecutive failed samples, counted at the sample that starts it.
        int outages = own.Where((s, i) => !s.Success && (i == 0 || own[i - 1].Success)).Count();

        return new TargetStats
        {
            Target = target,
            TotalSamples = own.Count,
            PacketLossPercent = own.Count == 0 ? 0 : failed * 100.0 / own.Count,
            OutageCount = outages,
            AvgLatencyMs = latencies.Count == 0 ? null : latencies.Average(),
            MinLatencyMs = latencies.Count == 0 ? null : latencies.Min(),
            MaxLatencyMs = latencies.Count == 0 ? null : latencies.Max(),
            // Mean absolute difference between consecutive replies.
            JitterMs = latencies.Count < 2 ? null : latencies.Zip(latencies.Skip(1), (a, b) => Math.Abs(b - a)).Average(),
        };
    }

    /// <summary>
    /// Targets without samples are left out; Down needs every remaining target at total loss.
    /// </summary>
    public static ConnectionQuality Classify(IEnumerable<TargetStats> stats)
    {
        List<TargetStats> measured = stats.Where(s => s.TotalSamples > 0).ToList();

        if (measured.Count == 0)
        {
            return ConnectionQuality.Unknown;
        }

        if (measured.All(s => s.PacketLossPercent >= 100))
        {
            return ConnectionQuality.Down;
        }

        return measured.Any(s => s.PacketLossPercent > DegradedLossPercent) ? ConnectionQuality.Degraded : ConnectionQuality.Good;
    }
}
