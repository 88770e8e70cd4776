using System.Diagnostics;
using System.Net.Http;
using NetworkMonitor.App.Models;

namespace NetworkMonitor.App.Services;

/// <summary>
/// Measures download and upload speed against a speed-test server and persists every result.
/// Runs on its own schedule (a minute after start, then hourly) and on request, one test at a time.
/// </summary>
public sealed class SpeedTestService : IDisposable
{
    private const string DefaultServerUrl = "https://speed.cloudflare.com";
    private const int DownloadBytes = 10_000_000;
    private const int UploadBytes = 5_000_000;

    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly DatabaseService _database;
    private readonly string _serverUrl;
    private readonly HttpClient _http = new();
    private readonly SemaphoreSlim _running = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;

    public event EventHandler<SpeedSample>? SpeedTestCompleted;

    /// <summary>
    /// The environment variable NETWORKMONITOR_SPEEDTEST_URL, when set, replaces the public server.
    /// </summary>
    public SpeedTestService(DatabaseService database)
    {
        _database = database;
        _serverUrl = (Environment.GetEnvironmentVariable("NETWORKMONITOR_SPEEDTEST_URL") ?? DefaultServerUrl).TrimEnd('/');
    }

    public void Start()
    {
        if (_loopTask is not null)
        {
            return;
        }

        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(InitialDelay, ct);
            using var timer = new PeriodicTimer(Interval);

            do
            {
                await RunOnceAsync(ct: ct);
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
            // Dispose stops the schedule.
        }
    }

    /// <summary>
    /// A run that finds another in progress is skipped, unless force is set: then it waits for that
    /// one to finish and runs after it.
    /// </summary>
    public async Task RunOnceAsync(bool force = false, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (force)
        {
            await _running.WaitAsync(ct);
        }
        else if (!await _running.WaitAsync(0, ct))
        {
            return;
        }

        try
        {
            progress?.Report("Testando download...");
            double? download = await MeasureMbpsAsync(async () => (await _http.GetByteArrayAsync($"{_serverUrl}/__down?bytes={DownloadBytes}", ct)).Length, ct);

            progress?.Report("Testando upload...");
            double? upload = await MeasureMbpsAsync(async () =>
            {
                using HttpResponseMessage response = await _http.PostAsync($"{_serverUrl}/__up", new ByteArrayContent(new byte[UploadBytes]), ct);
                response.EnsureSuccessStatusCode();
                return UploadBytes;
            }, ct);

            var sample = new SpeedSample
            {
                TimestampUtc = DateTime.UtcNow,
                DownloadMbps = download,
                UploadMbps = upload,
            };

            _database.InsertSpeedSample(sample);
            // Raised from a thread-pool thread when the test ran off the UI thread.
            SpeedTestCompleted?.Invoke(this, sample);
        }
        finally
        {
            _running.Release();
        }
    }

    /// <summary>
    /// Times one transfer; bytes become megabits per second, e.g. 10,000,000 bytes in 2 s is
    /// 1e7 × 8 / 2 / 1e6 = 40 Mbps. A transfer that fails gives null, unless the test itself was
    /// cancelled.
    /// </summary>
    private static async Task<double?> MeasureMbpsAsync(Func<Task<int>> transfer, CancellationToken ct)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            int bytes = await transfer();
            return bytes * 8 / sw.Elapsed.TotalSeconds / 1_000_000;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
