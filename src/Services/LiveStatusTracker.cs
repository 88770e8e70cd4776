using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// Keeps the most recent ~60 seconds of in-memory samples per target so the live status bar can be
/// updated instantly without querying SQLite on every ping.
/// </summary>
public sealed class LiveStatusTracker
{
    /// <summary>
    /// Samples older than this window, counted from now, are dropped from the front of each list
    /// whenever a sample is added for the same target.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    private readonly object _lock = new();
    private readonly Dictionary<string, LinkedList<PingSample>> _buffers = new();

    public void AddSample(PingSample sample)
    {
        lock (_lock)
        {
            if (!_buffers.TryGetValue(sample.Target, out LinkedList<PingSample>? buffer))
            {
                buffer = new LinkedList<PingSample>();
                _buffers[sample.Target] = buffer;
            }

            buffer.AddLast(sample);

            // The list is in arrival order, so trimming stops at the first sample that is still
            // inside the window.
            DateTime cutoff = DateTime.UtcNow - Window;
            while (buffer.First is not null && buffer.First.Value.TimestampUtc < cutoff)
            {
                buffer.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// Statistics for each requested target are computed from the combined samples of every list
    /// while the lock is held, so adds cannot change the data halfway.
    /// </summary>
    public List<TargetStats> GetCurrentStats(IEnumerable<string> targets)
    {
        lock (_lock)
        {
            List<PingSample> all = _buffers.Values.SelectMany(l => l).ToList();
            return targets.Select(t => StatsAggregator.Compute(t, all)).ToList();
        }
    }
}
