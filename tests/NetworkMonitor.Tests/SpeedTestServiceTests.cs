/*
 * Runs SpeedTestService against the PublicServers stub or a port where nothing listens, pointing
 * it there through NETWORKMONITOR_SPEEDTEST_URL. It checks the stored samples and the completed
 * event, failed transfers turning into nulls, and RunOnceAsync running one test at a time.
 */
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class SpeedTestServiceTests
{
    /// <summary>
    /// The service reads the variable in its constructor, so the variable must be set before the
    /// service is built.
    /// </summary>
    private static SpeedTestService SpeedTestAgainst(string serverUrl, out DatabaseService database)
    {
        Environment.SetEnvironmentVariable("NETWORKMONITOR_SPEEDTEST_URL", serverUrl);
        database = TestEnvironment.NewDatabase();
        return new SpeedTestService(database);
    }

    [Fact]
    public async Task ARunStoresBothSpeedsAndRaisesCompletedOnce()
    {
        using var servers = new PublicServersProcess(TestEnvironment.NewFolder());
        using SpeedTestService speedTest = SpeedTestAgainst(servers.BaseUrl, out DatabaseService database);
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
        using SpeedTestService speedTest = SpeedTestAgainst($"http://127.0.0.1:{TestEnvironment.FreeLoopbackPort()}", out DatabaseService database);

        // Nothing else is running, so no force is needed; each transfer fails, MeasureMbpsAsync
        // turns it into null, and a sample is still stored.
        await speedTest.RunOnceAsync();

        SpeedSample stored = Assert.Single(database.GetSpeedSamples(null));
        Assert.Equal((null, null), (stored.DownloadMbps, stored.UploadMbps));
    }

    [Fact]
    public async Task ARunDuringAnotherIsSkippedUnlessForced()
    {
        using var servers = new PublicServersProcess(TestEnvironment.NewFolder());
        using SpeedTestService speedTest = SpeedTestAgainst(servers.BaseUrl, out DatabaseService database);
        Task? unforced = null;
        Task? forced = null;
        bool forcedWaited = false;

        // The first progress report comes while the first run holds its place.
        var progress = new InlineProgress(_ =>
        {
            // Only the first report acts, because it sets forced; later reports from this run and
            // from the forced run do nothing.
            if (forced is null)
            {
                // The unforced call finds the semaphore taken and returns at once; the forced one
                // waits for it, so it is still incomplete here.
                unforced = speedTest.RunOnceAsync();
                forced = speedTest.RunOnceAsync(force: true);
                forcedWaited = !forced.IsCompleted;
            }
        });

        await speedTest.RunOnceAsync(progress: progress);
        await forced!;

        Assert.True(unforced!.IsCompletedSuccessfully);
        Assert.True(forcedWaited);
        // The first run and the forced run store one sample each; the skipped run stores none.
        Assert.Equal(2, database.GetSpeedSamples(null).Count);
    }

    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
