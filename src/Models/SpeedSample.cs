namespace NetworkMonitor.App.Models;

/// <summary>
/// One speed test; a direction that failed has no value.
/// </summary>
public sealed class SpeedSample
{
    public DateTime TimestampUtc { get; init; }
    public double? DownloadMbps { get; init; }
    public double? UploadMbps { get; init; }
}
