/*
 * Checks StatsAggregator.Compute on hand-built sample sequences and Classify on hand-built stats.
 * Ping marks a sample as failed when its latency is null, so one helper builds both kinds of
 * sample.
 */
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class StatsAggregatorTests
{
    private static PingSample Ping(string target, double? latencyMs) =>
        new() { TimestampUtc = DateTime.UtcNow, Target = target, Success = latencyMs is not null, LatencyMs = latencyMs };

    private static TargetStats Stats(int totalSamples, double packetLossPercent) =>
        new() { Target = "A", TotalSamples = totalSamples, PacketLossPercent = packetLossPercent };

    [Fact]
    public void LossLatencyJitterAndOutagesCountOnlyTheTargetsOwnSamples()
    {
        // A: lost, 10, lost, lost, 30, 20 with B's samples in between.
        PingSample[] samples = [Ping("A", null), Ping("A", 10), Ping("B", null), Ping("A", null), Ping("B", 500), Ping("A", null), Ping("A", 30), Ping("A", 20)];

        TargetStats a = StatsAggregator.Compute("A", samples);

        // A's six samples hold three failures, so 50% loss, in two runs: the first sample, and the
        // two in a row after 10, which B's sample between them does not split.
        Assert.Equal(("A", 6, 50.0, 2), (a.Target, a.TotalSamples, a.PacketLossPercent, a.OutageCount));
        // Jitter: (|30 - 10| + |20 - 30|) / 2.
        Assert.Equal((20.0, 10.0, 30.0, 15.0), (a.AvgLatencyMs, a.MinLatencyMs, a.MaxLatencyMs, a.JitterMs));
    }

    [Fact]
    public void MissingRepliesLeaveTheLatencyFiguresNull()
    {
        // No sample of A gives zero totals and zero loss, not a division by zero, with null
        // latencies.
        TargetStats none = StatsAggregator.Compute("A", [Ping("B", 10)]);
        Assert.Equal((0, 0.0, 0), (none.TotalSamples, none.PacketLossPercent, none.OutageCount));
        Assert.Null(none.AvgLatencyMs);

        TargetStats lost = StatsAggregator.Compute("A", [Ping("A", null), Ping("A", null)]);
        Assert.Equal((100.0, 1), (lost.PacketLossPercent, lost.OutageCount));
        Assert.Equal((null, null, null, null), (lost.AvgLatencyMs, lost.MinLatencyMs, lost.MaxLatencyMs, lost.JitterMs));

        // One reply gives an average but no jitter, which needs two replies.
        TargetStats single = StatsAggregator.Compute("A", [Ping("A", 10), Ping("A", null)]);
        Assert.Equal(10, single.AvgLatencyMs);
        Assert.Null(single.JitterMs);
    }

    [Fact]
    public void ClassifyLeavesOutTargetsWithoutSamples()
    {
        Assert.Equal(ConnectionQuality.Unknown, StatsAggregator.Classify([Stats(0, 0), Stats(0, 0)]));
        // The entry without samples is left out, so the two at 100% make the connection Down.
        Assert.Equal(ConnectionQuality.Down, StatsAggregator.Classify([Stats(5, 100), Stats(3, 100), Stats(0, 0)]));
        // One dead target next to a healthy one is Degraded, not Down.
        Assert.Equal(ConnectionQuality.Degraded, StatsAggregator.Classify([Stats(5, 100), Stats(10, 0)]));
        Assert.Equal(ConnectionQuality.Degraded, StatsAggregator.Classify([Stats(10, 5.1), Stats(10, 0)]));
        // Exactly 5% is not above the threshold, so the connection stays Good.
        Assert.Equal(ConnectionQuality.Good, StatsAggregator.Classify([Stats(20, 5), Stats(10, 0), Stats(0, 0)]));
    }
}
