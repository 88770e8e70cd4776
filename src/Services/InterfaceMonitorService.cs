/*
 * Samples the counters of one network adapter every second on a background task. It turns the
 * change between reads into throughput in megabits per second, plus counts of discarded and
 * errored packets. Start launches the loop once, and each tick finds an adapter if none is held,
 * reads its IPv4 statistics and raises SampleCollected with the deltas since the previous read.
 * The first read after start, or after a lost adapter, only records a baseline, so the first event
 * comes one tick later.
 */
using System.Net.NetworkInformation;
using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// Monitors the active local network interface (an operational, non-loopback, non-tunnel interface
/// with an IPv4 gateway) and computes real-time download/upload throughput plus discarded/error
/// packet deltas.
///
/// Runs continuously on its own one-second timer and reads the OS's own byte and packet counters
/// directly, so it's a passive measurement of whatever traffic is going through this PC right now.
/// </summary>
public sealed class InterfaceMonitorService : IDisposable
{
    /// <summary>
    /// Dispose cancels this source, and the loop sees the cancel either in its condition check or
    /// in WaitForNextTickAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;

    /// <summary>
    /// This event is raised from the background loop, not from the thread that called Start.
    /// </summary>
    public event EventHandler<InterfaceSample>? SampleCollected;

    /// <summary>
    /// Running sums of every discarded delta since start; they only grow.
    /// </summary>
    public long TotalDiscardedPackets { get; private set; }
    public long TotalErrorPackets { get; private set; }

    public void Start()
    {
        // A second call to Start is ignored, so only one loop runs.
        if (_loopTask is not null)
        {
            return;
        }

        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // This can be null when no adapter qualifies; the loop then retries on every tick.
        NetworkInterface? nic = FindActiveInterface();
        long lastBytesRecv = 0;
        long lastBytesSent = 0;
        long lastDiscardedIn = 0;
        long lastDiscardedOut = 0;
        long lastErrIn = 0;
        long lastErrOut = 0;
        DateTime lastTime = DateTime.UtcNow;
        // It stays true until the first successful read, which only stores the counters.
        bool first = true;

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

        // The do-while form makes the first read happen immediately rather than after one second.
        do
        {
            if (nic is null)
            {
                nic = FindActiveInterface();
            }

            if (nic is not null)
            {
                IPv4InterfaceStatistics? stats = null;

                try
                {
                    stats = nic.GetIPv4Statistics();
                }
                catch
                {
                    // Reading statistics can fail once the adapter goes away; clearing nic makes
                    // the next tick search for an active interface again, whose first read sets a
                    // new baseline.
                    nic = null;
                    first = true;
                }

                if (nic is not null && stats is not null)
                {
                    DateTime now = DateTime.UtcNow;
                    // The measured elapsed time is used, not the nominal one second, so a late
                    // tick still gives the right rate.
                    double seconds = (now - lastTime).TotalSeconds;

                    if (!first && seconds > 0)
                    {
                        // Max(0, ...) turns a counter that drops, such as after an adapter reset,
                        // into a zero delta rather than negative traffic.
                        double bytesInDelta = Math.Max(0, stats.BytesReceived - lastBytesRecv);
                        double bytesOutDelta = Math.Max(0, stats.BytesSent - lastBytesSent);

                        // Calculate discarded packets
                        long discardedDelta = Math.Max(0, stats.IncomingPacketsDiscarded - lastDiscardedIn)
                                            + Math.Max(0, stats.OutgoingPacketsDiscarded - lastDiscardedOut);

                        // Calculate error packets
                        long errorDelta = Math.Max(0, stats.IncomingPacketsWithErrors - lastErrIn)
                                        + Math.Max(0, stats.OutgoingPacketsWithErrors - lastErrOut);

                        // Update totals
                        TotalDiscardedPackets += discardedDelta;
                        TotalErrorPackets += errorDelta;

                        // Example: 1,250,000 bytes received over 1.0 s gives 1,250,000 × 8 / 1 /
                        // 1,000,000 = 10 Mbps download.
                        SampleCollected?.Invoke(this, new InterfaceSample
                        {
                            TimestampUtc = now,
                            InterfaceName = nic.Name,
                            DownloadMbps = (bytesInDelta * 8) / seconds / 1_000_000,
                            UploadMbps = (bytesOutDelta * 8) / seconds / 1_000_000,
                            DiscardedPacketsDelta = discardedDelta,
                            ErrorPacketsDelta = errorDelta,
                        });
                    }

                    // The baselines update on every successful read, the first included, so the
                    // next tick measures only new traffic.
                    lastBytesRecv = stats.BytesReceived;
                    lastBytesSent = stats.BytesSent;
                    lastDiscardedIn = stats.IncomingPacketsDiscarded;
                    lastDiscardedOut = stats.OutgoingPacketsDiscarded;
                    lastErrIn = stats.IncomingPacketsWithErrors;
                    lastErrOut = stats.OutgoingPacketsWithErrors;
                    lastTime = now;
                    first = false;
                }
            }
        }
        while (!ct.IsCancellationRequested && await timer.WaitForNextTickAsync(ct));
    }

    private static NetworkInterface? FindActiveInterface()
    {
        try
        {
            // When several adapters qualify, the first one in the order GetAllNetworkInterfaces
            // returns is used. An adapter with only IPv6 gateways is skipped.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .FirstOrDefault(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
        }
        catch
        {
            // Any error while listing adapters counts as no adapter, and the loop tries again on
            // its next tick.
            return null;
        }
    }

    public void Dispose()
    {
        // The loop task is not awaited; cancelling ends it at its next check or wait.
        _cts.Cancel();
        _cts.Dispose();
    }
}
