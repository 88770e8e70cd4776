using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// Continuously measures latency to a fixed set of public anchors and persists every sample.
/// Raises SampleCollected so the live window can update without re-querying the database on every tick.
/// </summary>
public sealed class NetworkMonitorService : IDisposable
{
    /// <summary>
    /// When set, the environment variable NETWORKMONITOR_TARGET_HOST replaces the host of every
    /// target; names and the TCP port stay. Declared before Targets, which reads it.
    /// </summary>
    private static readonly string? TargetHost = Environment.GetEnvironmentVariable("NETWORKMONITOR_TARGET_HOST");

    /// <summary>
    /// The fixed set of targets measured on every tick.
    /// </summary>
    public static readonly IReadOnlyList<IPingTarget> Targets = new IPingTarget[]
    {
        new IcmpPingTarget("Google DNS", TargetHost ?? "8.8.8.8"),
        new IcmpPingTarget("Cloudflare DNS", TargetHost ?? "1.1.1.1"),
        new TcpConnectPingTarget("AWS (São Paulo)", TargetHost ?? "dynamodb.sa-east-1.amazonaws.com", 443),
    };

    private readonly DatabaseService _database;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;

    public const int PingIntervalMs = 2000;
    public const int PingTimeoutMs = 1500;

    public event EventHandler<LiveSampleEventArgs>? SampleCollected;

    public NetworkMonitorService(DatabaseService database)
    {
        _database = database;
    }

    public void Start()
    {
        if (_loopTask is not null)
        {
            return;
        }

        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Each round waits for all targets, so a slow target delays the next round; since timeouts are
    /// 1500 ms, a round normally ends within the 2000 ms interval.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(PingIntervalMs));

        do
        {
            // All targets are measured at the same time rather than one after another.
            await Task.WhenAll(Targets.Select(t => MeasureAndRecordAsync(t, ct)));
        }
        while (!ct.IsCancellationRequested && await timer.WaitForNextTickAsync(ct));
    }

    private async Task MeasureAndRecordAsync(IPingTarget target, CancellationToken ct)
    {
        double? latency = null;

        try
        {
            // Targets report a timeout or failure as null, which is recorded as an unsuccessful
            // sample.
            latency = await target.MeasureLatencyMsAsync(PingTimeoutMs, ct);
        }
        catch (OperationCanceledException)
        {
            // On shutdown no sample is recorded or raised for a measurement that was cut short.
            return;
        }

        var sample = new PingSample
        {
            TimestampUtc = DateTime.UtcNow,
            Target = target.Name,
            Success = latency is not null,
            LatencyMs = latency,
        };

        try
        {
            _database.InsertPingSample(sample);
        }
        catch
        {
            // DB hiccup (e.g. disk full) -- keep monitoring live even if persistence fails.
        }

        // Raised even when the insert failed, and from a thread-pool thread.
        SampleCollected?.Invoke(this, new LiveSampleEventArgs(sample));
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}

public sealed class LiveSampleEventArgs : EventArgs
{
    public LiveSampleEventArgs(PingSample sample) => Sample = sample;

    public PingSample Sample { get; }
}
