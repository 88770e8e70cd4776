namespace NetworkMonitor.App.Models;

/// <summary>
/// Outcome of one update check; LatestVersion is null when the check failed.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool HasUpdate { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
}
