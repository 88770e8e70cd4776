namespace NetworkMonitor.App.Models;

/// <summary>
/// Throughput of the active network interface over one tick, with the packets it lost in that tick.
/// </summary>
public sealed class InterfaceSample
{
    public DateTime TimestampUtc { get; init; }
    public string InterfaceName { get; init; } = string.Empty;
    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }
    public long DiscardedPacketsDelta { get; init; }
    public long ErrorPacketsDelta { get; init; }
}
