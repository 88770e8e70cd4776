/*
 * Exercises NetworkMonitorService, LiveStatusTracker and TcpConnectPingTarget against loopback. A
 * full round must store every target and classify the live stats. A token that is already
 * cancelled must surface as a cancellation. Samples older than the live window must drop out of
 * the stats.
 */
using System.Collections.Concurrent;
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class MonitoringTests
{
    public MonitoringTests()
    {
        // Set before NetworkMonitorService is first touched, since its targets read it once; no test
        // sends traffic to the public hosts.
        Environment.SetEnvironmentVariable("NETWORKMONITOR_TARGET_HOST", "127.0.0.1");
    }

    [Fact]
    public async Task EveryTargetIsPingedStoredAndClassifiedLive()
    {
        DatabaseService database = TestEnvironment.NewDatabase();
        var live = new LiveStatusTracker();
        // Keyed by target, so its count reaches Targets.Count only once every target has reported
        // at least once.
        var latest = new ConcurrentDictionary<string, PingSample>();
        var everyTarget = new TaskCompletionSource();
        using var monitor = new NetworkMonitorService(database);
        // Joined as App joins them: each collected sample feeds the live tracker.
        monitor.SampleCollected += (_, e) =>
        {
            live.AddSample(e.Sample);
            latest[e.Sample.Target] = e.Sample;
            if (latest.Count == NetworkMonitorService.Targets.Count)
            {
                everyTarget.TrySetResult();
            }
        };

        monitor.Start();
        await everyTarget.Task.WaitAsync(TimeSpan.FromSeconds(10));

        string[] names = NetworkMonitorService.Targets.Select(t => t.Name).ToArray();
        // The two ICMP targets answer on 127.0.0.1; nothing listens there on the TCP target's port 443.
        Assert.All(names[..2], name => Assert.True(latest[name].Success && latest[name].LatencyMs >= 0));
        Assert.False(latest[names[2]].Success);
        Assert.Equal(names.Order(), database.GetPingSamples(null).Select(s => s.Target).Distinct().Order());
        // The TCP target fails, so its loss is 100% while the other two stay at 0%; not every
        // target is down, so Classify gives Degraded.
        Assert.Equal(ConnectionQuality.Degraded, StatsAggregator.Classify(live.GetCurrentStats(names)));
    }

    [Fact]
    public async Task ATargetLetsTheMonitorsCancelThroughSoThatNoSampleIsRecorded()
    {
        // The token is already cancelled, so the call must throw rather than return a null latency
        // that would be stored as a lost ping.
        var target = new TcpConnectPingTarget("TCP", "127.0.0.1", TestEnvironment.FreeLoopbackPort());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => target.MeasureLatencyMsAsync(1500, new CancellationToken(canceled: true)));
    }

    [Fact]
    public void ASampleOlderThanTheLiveWindowNoLongerCounts()
    {
        var live = new LiveStatusTracker();
        // Stamped 61 s ago, past the live window, so only the failed sample counts: 1 sample at
        // 100% loss.
        live.AddSample(new PingSample { TimestampUtc = DateTime.UtcNow.AddSeconds(-61), Target = "A", Success = true, LatencyMs = 10 });
        live.AddSample(new PingSample { TimestampUtc = DateTime.UtcNow, Target = "A", Success = false });

        TargetStats stats = Assert.Single(live.GetCurrentStats(["A"]));
        Assert.Equal((1, 100.0), (stats.TotalSamples, stats.PacketLossPercent));
    }
}
