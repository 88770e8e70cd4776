namespace NetworkMonitor.App.Models;

/// <summary>
/// Statistics of one target over a set of samples; the latency figures are null when no ping
/// succeeded, and jitter also with fewer than two replies.
/// </summary>
public sealed class TargetStats
{
    public string Target { get; init; } = string.Empty;
    public int TotalSamples { get; init; }
    public double PacketLossPercent { get; init; }
    public int OutageCount { get; init; }
    public double? AvgLatencyMs { get; init; }
    public double? MinLatencyMs { get; init; }
    public double? MaxLatencyMs { get; init; }
    public double? JitterMs { get; init; }
}
