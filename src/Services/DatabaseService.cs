/*
 * Stores ping and speed measurements in a SQLite file and reads them back in time order. The
 * constructor fixes the file path and runs Initialize, so the tables and indexes exist before any
 * insert or query. Every later method opens its own connection, runs one command and disposes
 * both. Timestamps are written in the "O" format and filtered by plain text comparison, which
 * matches time order only when every stored and compared value is a UTC DateTime whose string ends
 * in Z.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// SQLite persistence for ping and speed samples, stored under the user's local application data folder.
/// Timestamps are stored as round-trip ("O") UTC strings so they sort and compare as text.
/// </summary>
public sealed class DatabaseService
{
    private readonly string _connectionString;

    public DatabaseService()
    {
        // CreateDirectory succeeds when the folder already exists, so every start can call it.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetworkMonitor");
        Directory.CreateDirectory(folder);
        string dbPath = Path.Combine(folder, "netmonitor.db");
        _connectionString = "Data Source=" + dbPath;
        Initialize();
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it with using.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void Initialize()
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // All statements run in one ExecuteNonQuery call. IF NOT EXISTS leaves existing tables,
        // data and indexes untouched on later starts, and once WAL mode is set, it is stored in
        // the database file.
        command.CommandText = @"PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS ping_samples (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    target TEXT NOT NULL,
    success INTEGER NOT NULL,
    latency_ms REAL
);
CREATE INDEX IF NOT EXISTS idx_ping_timestamp ON ping_samples(timestamp_utc);
CREATE INDEX IF NOT EXISTS idx_ping_target ON ping_samples(target);

CREATE TABLE IF NOT EXISTS speed_samples (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    download_mbps REAL,
    upload_mbps REAL
);
CREATE INDEX IF NOT EXISTS idx_speed_timestamp ON speed_samples(timestamp_utc);";

        command.ExecuteNonQuery();
    }

    public void InsertPingSample(PingSample sample)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText = @"INSERT INTO ping_samples (timestamp_utc, target, success, latency_ms)
VALUES ($ts, $target, $success, $latency);";
        // The "O" string of a UTC time, such as DateTime.UtcNow, ends in Z. A local or unspecified
        // time would end differently and would not compare in line with the other rows.
        command.Parameters.AddWithValue("$ts", sample.TimestampUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$target", sample.Target);
        // Success is stored as 1 or 0, and readers treat only 1 as true.
        command.Parameters.AddWithValue("$success", sample.Success ? 1 : 0);
        // A null latency, as for a failed ping, is stored as SQL NULL.
        command.Parameters.AddWithValue("$latency", (object?)sample.LatencyMs ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public void InsertSpeedSample(SpeedSample sample)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText = @"INSERT INTO speed_samples (timestamp_utc, download_mbps, upload_mbps)
VALUES ($ts, $down, $up);";
        command.Parameters.AddWithValue("$ts", sample.TimestampUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$down", (object?)sample.DownloadMbps ?? DBNull.Value);
        command.Parameters.AddWithValue("$up", (object?)sample.UploadMbps ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public List<PingSample> GetPingSamples(DateTime? sinceUtc, string? target = null)
    {
        var results = new List<PingSample>();

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // Filters combine with AND. For example, passing both arguments gives WHERE timestamp_utc
        // >= $since AND target = $target; passing neither gives no WHERE, so every row is
        // returned.
        var conditions = new List<string>();

        if (sinceUtc.HasValue)
        {
            conditions.Add("timestamp_utc >= $since");
        }

        if (target is not null)
        {
            conditions.Add("target = $target");
        }

        string where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;
        command.CommandText = "SELECT timestamp_utc, target, success, latency_ms FROM ping_samples " + where + " ORDER BY timestamp_utc ASC;";

        // Parameters are added only for the conditions that were built, so the SQL and its
        // parameters stay in step.
        if (sinceUtc.HasValue)
        {
            // The bound is inclusive: a row stamped exactly at sinceUtc is returned.
            command.Parameters.AddWithValue("$since", sinceUtc.Value.ToString("O", CultureInfo.InvariantCulture));
        }

        if (target is not null)
        {
            command.Parameters.AddWithValue("$target", target);
        }

        using SqliteDataReader reader = command.ExecuteReader();

        while (reader.Read())
        {
            // RoundtripKind turns the trailing Z back into DateTimeKind.Utc, so a value read here
            // can be passed straight back as sinceUtc.
            results.Add(new PingSample
            {
                TimestampUtc = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Target = reader.GetString(1),
                Success = reader.GetInt64(2) == 1,
                LatencyMs = reader.IsDBNull(3) ? null : reader.GetDouble(3),
            });
        }

        return results;
    }

    public List<SpeedSample> GetSpeedSamples(DateTime? sinceUtc)
    {
        var results = new List<SpeedSample>();

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // This uses the same time filter as GetPingSamples but has no target condition; a null
        // sinceUtc returns the whole table.
        string where = sinceUtc.HasValue ? "WHERE timestamp_utc >= $since" : string.Empty;
        command.CommandText = "SELECT timestamp_utc, download_mbps, upload_mbps FROM speed_samples " + where + " ORDER BY timestamp_utc ASC;";

        if (sinceUtc.HasValue)
        {
            command.Parameters.AddWithValue("$since", sinceUtc.Value.ToString("O", CultureInfo.InvariantCulture));
        }

        using SqliteDataReader reader = command.ExecuteReader();

        while (reader.Read())
        {
            results.Add(new SpeedSample
            {
                TimestampUtc = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DownloadMbps = reader.IsDBNull(1) ? null : reader.GetDouble(1),
                UploadMbps = reader.IsDBNull(2) ? null : reader.GetDouble(2),
            });
        }

        return results;
    }

    public DateTime? GetEarliestTimestamp()
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // Only ping_samples is consulted. MIN over the text column gives the earliest time because
        // the format sorts in time order.
        command.CommandText = "SELECT MIN(timestamp_utc) FROM ping_samples;";
        object? result = command.ExecuteScalar();

        // An empty table yields NULL, which arrives as DBNull and is returned as null.
        if (result is null || result is DBNull)
        {
            return null;
        }

        return DateTime.Parse((string)result, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public void PurgeOlderThan(TimeSpan retention)
    {
        // Example: a retention of 30 days deletes rows stamped more than 30 days before now. A row
        // exactly at the cutoff stays, because the test is strict.
        string cutoff = DateTime.UtcNow.Subtract(retention).ToString("O", CultureInfo.InvariantCulture);

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // A single $cutoff parameter serves both DELETE statements, so both tables are trimmed to
        // the same instant.
        command.CommandText = @"DELETE FROM ping_samples WHERE timestamp_utc < $cutoff;
DELETE FROM speed_samples WHERE timestamp_utc < $cutoff;";
        command.Parameters.AddWithValue("$cutoff", cutoff);
        command.ExecuteNonQuery();
    }
}
