/*
 * Exercises the update check end to end: each case writes version-named installer files into a new
 * folder, serves it with PublicServersProcess, checks against that server's latest-release address
 * and asserts on the result.
 */
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class UpdateCheckServiceTests
{
    private static async Task<UpdateCheckResult> CheckAgainst(string feedUrl)
    {
        // The variable is process-wide, so it stays set after the test and is shared with any test
        // running at the same time.
        Environment.SetEnvironmentVariable("NETWORKMONITOR_UPDATE_URL", feedUrl);
        return await new UpdateCheckService().CheckAsync(CancellationToken.None);
    }

    [Fact]
    public async Task ANewerInstallerIsOfferedWithItsDownload()
    {
        string folder = TestEnvironment.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "0.9.0.exe"), [9]);
        // The two files hold different bytes, so the download assertion below shows the URL names
        // the 99.1.0 installer, not 0.9.0.
        File.WriteAllBytes(Path.Combine(folder, "99.1.0.exe"), [1, 2, 3]);
        using var servers = new PublicServersProcess(folder);

        UpdateCheckResult result = await CheckAgainst(servers.BaseUrl + "/releases/latest");

        Assert.True(result.HasUpdate);
        Assert.Equal("99.1.0", result.LatestVersion);
        using var http = new HttpClient();
        Assert.Equal([1, 2, 3], await http.GetByteArrayAsync(result.DownloadUrl));
    }

    [Fact]
    public async Task TheSameVersionIsNoUpdate()
    {
        string folder = TestEnvironment.NewFolder();
        string current = typeof(UpdateCheckService).Assembly.GetName().Version!.ToString(3);
        File.WriteAllBytes(Path.Combine(folder, current + ".exe"), [1]);
        using var servers = new PublicServersProcess(folder);

        UpdateCheckResult result = await CheckAgainst(servers.BaseUrl + "/releases/latest");

        Assert.False(result.HasUpdate);
        Assert.Equal(current, result.LatestVersion);
    }

    [Fact]
    public async Task NoAnswerOrAnErrorStatusIsAFailedCheck()
    {
        // Nothing listens on the free port, so the check must return a result with no version
        // rather than throw.
        UpdateCheckResult unreachable = await CheckAgainst($"http://127.0.0.1:{TestEnvironment.FreeLoopbackPort()}/releases/latest");
        Assert.Null(unreachable.LatestVersion);

        // An empty folder has no release: the feed answers 404.
        using var servers = new PublicServersProcess(TestEnvironment.NewFolder());
        UpdateCheckResult notFound = await CheckAgainst(servers.BaseUrl + "/releases/latest");
        Assert.Equal((false, null), (notFound.HasUpdate, notFound.LatestVersion));
    }
}
