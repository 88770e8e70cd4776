using System.Net.Http;
using System.Text.Json;
using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// Asks the program's release feed, in the shape of GitHub's releases/latest answer, whether a
/// version newer than this one has an installer.
/// </summary>
public sealed class UpdateCheckService
{
    /// <summary>
    /// The program's own release feed. The first commit does not name its repository, so the owner
    /// stays a placeholder that no server answers until it is filled in.
    /// </summary>
    private const string DefaultFeedUrl = "https://api.github.com/repos/{owner}/NetworkMonitor/releases/latest";

    private readonly string _feedUrl = Environment.GetEnvironmentVariable("NETWORKMONITOR_UPDATE_URL") ?? DefaultFeedUrl;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public UpdateCheckService()
    {
        // GitHub refuses API requests without a User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("NetworkMonitor");
    }

    /// <summary>
    /// Any failure (no network, an error status, an answer it can't read, a cancel) gives a result
    /// whose LatestVersion is null.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(_feedUrl, ct);
            response.EnsureSuccessStatusCode();
            using JsonDocument release = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);

            string latest = release.RootElement.GetProperty("tag_name").GetString()!.TrimStart('v');
            string? downloadUrl = release.RootElement.GetProperty("assets").EnumerateArray()
                .Where(a => a.GetProperty("name").GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.GetProperty("browser_download_url").GetString())
                .FirstOrDefault();

            Version current = typeof(UpdateCheckService).Assembly.GetName().Version!;
            return new UpdateCheckResult
            {
                HasUpdate = downloadUrl is not null && Version.Parse(latest) > current,
                LatestVersion = latest,
                DownloadUrl = downloadUrl,
            };
        }
        catch
        {
            return new UpdateCheckResult();
        }
    }
}
