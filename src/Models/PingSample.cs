namespace NetworkMonitor.App.Models;

/// <summary>
/// One latency measurement of one target; a failed ping has Success false and no latency.
/// </summary>
public sealed class PingSample
{
    public DateTime TimestampUtc { get; init; }
    public string Target { get; init; } = string.Empty;
    public bool Success { get; init; }
    public double? LatencyMs { get; init; }
}
