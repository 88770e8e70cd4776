/*
 * Checks DatabaseService against a fresh database per test, made by TestEnvironment.NewDatabase.
 * Samples inserted in scrambled order must come back oldest first with their nulls kept. The since
 * and target filters must narrow the reads. Purging must drop old rows from both tables and move
 * the earliest timestamp with them.
 */
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class DatabaseServiceTests
{
    /// <summary>
    /// Kind is Utc because the first test also checks that stored timestamps read back as UTC.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void SamplesComeBackOldestFirstWithTheirNulls()
    {
        DatabaseService database = TestEnvironment.NewDatabase();
        // Inserted newest first, so the ordering asserted below cannot come from insertion order
        // alone.
        database.InsertPingSample(new PingSample { TimestampUtc = T0.AddSeconds(2), Target = "A", Success = false, LatencyMs = null });
        database.InsertPingSample(new PingSample { TimestampUtc = T0, Target = "A", Success = true, LatencyMs = 12.5 });
        database.InsertSpeedSample(new SpeedSample { TimestampUtc = T0.AddMinutes(1), DownloadMbps = null, UploadMbps = 3.5 });
        database.InsertSpeedSample(new SpeedSample { TimestampUtc = T0, DownloadMbps = 80, UploadMbps = null });

        List<PingSample> pings = database.GetPingSamples(null);
        Assert.Equal([(T0, true, 12.5), (T0.AddSeconds(2), false, null)], pings.Select(p => (p.TimestampUtc, p.Success, p.LatencyMs)));
        Assert.Equal(DateTimeKind.Utc, pings[0].TimestampUtc.Kind);

        List<SpeedSample> speeds = database.GetSpeedSamples(null);
        Assert.Equal([(T0, 80, null), (T0.AddMinutes(1), null, 3.5)], speeds.Select(s => (s.TimestampUtc, s.DownloadMbps, s.UploadMbps)));
    }

    [Fact]
    public void SinceAndTargetFiltersNarrowTheSamples()
    {
        DatabaseService database = TestEnvironment.NewDatabase();
        foreach (string target in new[] { "A", "B" })
        {
            database.InsertPingSample(new PingSample { TimestampUtc = T0, Target = target, Success = true, LatencyMs = 10 });
            database.InsertPingSample(new PingSample { TimestampUtc = T0.AddMinutes(5), Target = target, Success = true, LatencyMs = 20 });
        }

        database.InsertSpeedSample(new SpeedSample { TimestampUtc = T0, DownloadMbps = 1, UploadMbps = 1 });
        database.InsertSpeedSample(new SpeedSample { TimestampUtc = T0.AddMinutes(5), DownloadMbps = 2, UploadMbps = 2 });

        // The since bound is inclusive: both samples stamped exactly T0 + 5 min are kept, one per
        // target, and Order makes the check independent of their order.
        Assert.Equal(["A", "B"], database.GetPingSamples(T0.AddMinutes(5)).Select(p => p.Target).Order());
        Assert.Equal([T0, T0.AddMinutes(5)], database.GetPingSamples(null, "B").Select(p => p.TimestampUtc));
        // The filters combine: from T0 + 1 min and only target B leaves just B's 20 ms sample.
        Assert.Equal(20, Assert.Single(database.GetPingSamples(T0.AddMinutes(1), "B")).LatencyMs);
        Assert.Equal(2, Assert.Single(database.GetSpeedSamples(T0.AddMinutes(1))).DownloadMbps);
    }

    [Fact]
    public void PurgeDropsOldRowsOfBothTablesAndTheEarliestTimestampFollows()
    {
        DatabaseService database = TestEnvironment.NewDatabase();
        // An empty database reports null, not a default DateTime.
        Assert.Null(database.GetEarliestTimestamp());

        // Stamped relative to now because the purge takes an age: 31 days falls past the 30-day
        // cutoff, while 1 day stays.
        DateTime old = DateTime.UtcNow.AddDays(-31);
        DateTime recent = DateTime.UtcNow.AddDays(-1);
        foreach (DateTime timestamp in new[] { old, recent })
        {
            database.InsertPingSample(new PingSample { TimestampUtc = timestamp, Target = "A", Success = true, LatencyMs = 10 });
            database.InsertSpeedSample(new SpeedSample { TimestampUtc = timestamp, DownloadMbps = 1, UploadMbps = 1 });
        }

        Assert.Equal(old, database.GetEarliestTimestamp());

        database.PurgeOlderThan(TimeSpan.FromDays(30));

        Assert.Equal(recent, Assert.Single(database.GetPingSamples(null)).TimestampUtc);
        Assert.Equal(recent, Assert.Single(database.GetSpeedSamples(null)).TimestampUtc);
        Assert.Equal(recent, database.GetEarliestTimestamp());
    }
}
