namespace NetworkMonitor.App.Services;

/// <summary>
/// A host whose latency is measured; a timeout or failure is reported as null.
/// </summary>
public interface IPingTarget
{
    string Name { get; }

    Task<double?> MeasureLatencyMsAsync(int timeoutMs, CancellationToken ct);
}
