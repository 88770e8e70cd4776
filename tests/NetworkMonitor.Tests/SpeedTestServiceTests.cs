using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class SpeedTestServiceTests
{
    [Fact]
    public async Task ARunStoresBothSpeedsAndRaisesCompletedOnce()
    {
        using var servers = new PublicServersProcess(TestEnvironment.NewFolder());
        Environment.SetEnvironmentVariable("NETWORKMONITOR_SPEEDTEST_URL", servers.BaseUrl);
        DatabaseService database = TestEnvironment.NewDatabase();
        using var speedTest = new SpeedTestService(database);
        var completed = new List<SpeedSample>();
        speedTest.SpeedTestCompleted += (_, sample) => completed.Add(sample);

        await speedTest.RunOnceAsync(force: true);

        SpeedSample stored = Assert.Single(database.GetSpeedSamples(null));
        Assert.True(stored.DownloadMbps > 0 && stored.UploadMbps > 0);
        Assert.Equal(stored.DownloadMbps, Assert.Single(completed).DownloadMbps);
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerLeavesBothSpeedsNull()
    {
        Environment.SetEnvironmentVariable("NETWORKMONITOR_SPEEDTEST_URL", $"http://127.0.0.1:{TestEnvironment.FreeLoopbackPort()}");
        DatabaseService database = TestEnvironment.NewDatabase();
        using var speedTest = new SpeedTestService(database);

        await speedTest.RunOnceAsync();

        SpeedSample stored = Assert.Single(database.GetSpeedSamples(null));
        Assert.Equal((null, null), (stored.DownloadMbps, stored.UploadMbps));
    }

    [Fact]
    public async Task ARunDuringAnotherIsSkippedUnlessForced()
    {
        using var servers = new PublicServersProcess(TestEnvironment.NewFolder());
        Environment.SetEnvironmentVariable("NETWORKMONITOR_SPEEDTEST_URL", servers.BaseUrl);
        DatabaseService database = TestEnvironment.NewDatabase();
        using var speedTest = new SpeedTestService(database);
        Task? unforced = null;
        Task? forced = null;
        bool forcedWaited = false;

        // The first progress report comes while the first run holds its place.
        var progress = new InlineProgress(_ =>
        {
            if (forced is null)
            {
                unforced = speedTest.RunOnceAsync();
                forced = speedTest.RunOnceAsync(force: true);
                forcedWaited = !forced.IsCompleted;
            }
        });

        await speedTest.RunOnceAsync(progress: progress);
        await forced!;

        Assert.True(unforced!.IsCompletedSuccessfully);
        Assert.True(forcedWaited);
        Assert.Equal(2, database.GetSpeedSamples(null).Count);
    }

    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
