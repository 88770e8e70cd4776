/*
 * Builds the shared services at startup, deletes stored data older than 30 days, routes the
 * monitors' events into a tray icon, and starts collection along with a background update-check
 * loop. Every latency sample goes into LiveStatus. At most one every 800 ms also rebuilds the tray
 * icon and tooltip on the UI thread. Speed-test results refresh the tray at once, and interface
 * samples are kept for the next tooltip. Update checks publish LatestUpdateCheck, raise
 * UpdateStatusChanged and reveal a hidden menu item that downloads and runs the installer. OnExit
 * stops the loop and disposes the tray icon and services.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.App;

public partial class App : Application
{
    /// <summary>
    /// These static service properties are assigned only in OnStartup; the null! initializers mean
    /// any read before startup gets null.
    /// </summary>
    public static DatabaseService Database { get; private set; } = null!;
    public static NetworkMonitorService Monitor { get; private set; } = null!;
    public static SpeedTestService SpeedTest { get; private set; } = null!;
    public static InterfaceMonitorService InterfaceMonitor { get; private set; } = null!;
    public static LiveStatusTracker LiveStatus { get; private set; } = null!;
    /// <summary>
    /// Written by OnInterfaceSampleCollected on every interface sample and read by UpdateTray when
    /// it builds the tooltip.
    /// </summary>
    public static InterfaceSample? LatestInterfaceSample { get; private set; }
    public static DateTime AppStartedUtc { get; private set; }

    /// <summary>Resultado da última checagem de versão mais nova.</summary>
    public static UpdateCheckResult? LatestUpdateCheck { get; private set; }
    /// <summary>Disparado quando LatestUpdateCheck é atualizado (para a tela Info refletir na hora).</summary>
    public static event Action? UpdateStatusChanged;

    private NativeTrayIcon? _trayIcon;
    private MainWindow? _mainWindow;
    /// <summary>
    /// MinValue guarantees the first latency sample passes the 800 ms throttle in
    /// OnSampleCollected.
    /// </summary>
    private DateTime _lastTrayUpdateUtc = DateTime.MinValue;
    private readonly UpdateCheckService _updateCheck = new();
    /// <summary>
    /// Cancelled in OnExit to end RunUpdateCheckLoopAsync.
    /// </summary>
    private readonly CancellationTokenSource _updateCheckCts = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppStartedUtc = DateTime.UtcNow;
        Database = new DatabaseService();
        Database.PurgeOlderThan(TimeSpan.FromDays(30));

        Monitor = new NetworkMonitorService(Database);
        SpeedTest = new SpeedTestService(Database);
        InterfaceMonitor = new InterfaceMonitorService();
        LiveStatus = new LiveStatusTracker();

        // The handlers are attached before the Start calls below, so the first samples already
        // reach them.
        Monitor.SampleCollected += OnSampleCollected;
        SpeedTest.SpeedTestCompleted += OnSpeedTestCompleted;
        InterfaceMonitor.SampleCollected += OnInterfaceSampleCollected;

        _trayIcon = new NativeTrayIcon("DalvoTec — coletando dados...");
        // The tray shows the Unknown-quality icon until the first tray refresh classifies real
        // stats.
        _trayIcon.SetIcon(TrayIconFactory.GetIcon(ConnectionQuality.Unknown));
        _trayIcon.DoubleClick += ShowMainWindow;
        _trayIcon.RightClick += ShowTrayContextMenu;


        Monitor.Start();
        SpeedTest.Start();
        InterfaceMonitor.Start();

        // The task is not awaited, so startup returns at once; the loop runs until _updateCheckCts
        // is cancelled.
        _ = RunUpdateCheckLoopAsync(_updateCheckCts.Token);
    }

    /// <summary>Checa periodicamente se há versão nova. 1ª checagem ~20s após iniciar.</summary>
    private async Task RunUpdateCheckLoopAsync(CancellationToken ct)
    {
        var interval = TimeSpan.FromHours(12);
        var initialDelay = TimeSpan.FromSeconds(20);
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(initialDelay, ct); }
            catch (OperationCanceledException) { break; }

            var result = await _updateCheck.CheckAsync(ct);
            LatestUpdateCheck = result;
            // The menu change is sent through Dispatcher.Invoke because it edits the WPF
            // ContextMenu resource.
            if (result.HasUpdate)
                Dispatcher.Invoke(OnUpdateAvailable);
            UpdateStatusChanged?.Invoke();

            initialDelay = interval;
        }
    }

    /// <summary>Mostra o menu "Atualizar" no menu de contexto.</summary>
    private void OnUpdateAvailable()
    {
        var update = LatestUpdateCheck;
        // Returns unless an update exists and its version is known, so the header never shows an
        // empty version.
        if (update is not { HasUpdate: true } || update.LatestVersion is null) return;

        var menu = (ContextMenu)FindResource("TrayContextMenu");
        // The item is looked up by name inside the tray ContextMenu resource; if it is not found,
        // nothing changes.
        if (LogicalTreeHelper.FindLogicalNode(menu, "UpdateMenuItem") is not MenuItem { } item) return;
        item.Header = $"⬆ Atualizar para {update.LatestVersion}";
        item.Visibility = Visibility.Visible;
    }

    private async void UpdateMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var url = LatestUpdateCheck?.DownloadUrl;
        if (url is null) return;
        // A true result means the app is already shutting down, so the failure balloon appears
        // only on false.
        if (!await PerformSelfUpdateAsync(url))
            _trayIcon?.ShowBalloon("DalvoTec", "Falha ao atualizar — tente baixar manualmente.", true);
    }

    private async void CheckForUpdateMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // This manual check passes no cancellation token, so OnExit cannot cancel it.
        var result = await _updateCheck.CheckAsync(default);
        LatestUpdateCheck = result;
        UpdateStatusChanged?.Invoke();
        // There are three outcomes: an update is found, the app is current (a version is known),
        // or the check failed, which a null LatestVersion signals.
        if (result.HasUpdate)
        {
            OnUpdateAvailable();
            _trayIcon?.ShowBalloon("DalvoTec", $"Nova versão disponível: {result.LatestVersion}. Clique em \"Atualizar\" no menu para instalar.", false);
        }
        else if (result.LatestVersion is not null)
        {
            _trayIcon?.ShowBalloon("DalvoTec", $"Você já está na versão mais recente ({result.LatestVersion}).", false);
        }
        else
        {
            _trayIcon?.ShowBalloon("DalvoTec", "Não foi possível verificar atualizações agora. Tente novamente mais tarde.", true);
        }
    }

    /// <summary>
    /// Baixa o instalador da release e o executa em modo silencioso; ao iniciar, fecha este app
    /// para o instalador conseguir substituir os arquivos.
    /// </summary>
    public static async Task<bool> PerformSelfUpdateAsync(string downloadUrl, IProgress<string>? progress = null)
    {
        try
        {
            progress?.Report("Baixando atualização...");
            // The installer is always written to the same temp file name, replacing any earlier
            // download.
            var tempPath = Path.Combine(Path.GetTempPath(), "DalvoTec-Setup.exe");
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var stream = await http.GetStreamAsync(downloadUrl);
            // The await using block closes the file before the installer is started from it.
            await using (var file = File.Create(tempPath))
                await stream.CopyToAsync(file);

            progress?.Report("Instalando atualização...");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath)
            {
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true
            });

            // Shutting down lets the installer replace this app's files; any exception above skips
            // this and returns false.
            Current.Shutdown();
            return true;
        }
        catch
        {
            progress?.Report("Falha ao atualizar — tente baixar manualmente.");
            return false;
        }
    }

    private void OnInterfaceSampleCollected(object? sender, InterfaceSample sample)
    {
        LatestInterfaceSample = sample;
    }

    private void ShowTrayContextMenu(System.Drawing.Point screenPoint)
    {
        var menu = (ContextMenu)FindResource("TrayContextMenu");
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
        menu.HorizontalOffset = screenPoint.X;
        menu.VerticalOffset = screenPoint.Y;
        menu.IsOpen = true;
    }

    private void OnSampleCollected(object? sender, LiveSampleEventArgs e)
    {
        LiveStatus.AddSample(e.Sample);

        var now = DateTime.UtcNow;
        // For example, with samples at 0, 500 and 900 ms, the one at 500 ms is skipped because 500
        // < 800, and the one at 900 ms refreshes the tray. AddSample above still runs for every
        // sample.
        if ((now - _lastTrayUpdateUtc).TotalMilliseconds < 800) return;
        _lastTrayUpdateUtc = now;

        // Stats are computed on the calling thread; only the tray update is sent to the UI thread.
        var stats = LiveStatus.GetCurrentStats(NetworkMonitorService.Targets.Select(t => t.Name));
        Dispatcher.Invoke(() => UpdateTray(stats));
    }

    private void OnSpeedTestCompleted(object? sender, SpeedSample sample)
    {
        Dispatcher.Invoke(() =>
        {
            if (_trayIcon == null) return;

            var stats = LiveStatus.GetCurrentStats(NetworkMonitorService.Targets.Select(t => t.Name));
            UpdateTray(stats, sample);
        });
    }

    /// <summary>
    /// Maps the stats to a quality, swaps the icon, then builds the tooltip: a status line, one
    /// line per target, an optional speed line, live interface rates, and a pending-update notice.
    /// Throttled refreshes pass no lastSpeed, so the speed line appears only right after a speed
    /// test.
    /// </summary>
    private void UpdateTray(List<TargetStats> stats, SpeedSample? lastSpeed = null)
    {
        if (_trayIcon == null) return;

        var quality = StatsAggregator.Classify(stats);
        _trayIcon.SetIcon(TrayIconFactory.GetIcon(quality));

        var statusLabel = quality switch
        {
            ConnectionQuality.Good => "Estável",
            ConnectionQuality.Degraded => "Instável",
            ConnectionQuality.Down => "Sem conexão",
            _ => "Coletando dados..."
        };

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"DalvoTec — {statusLabel}");
        // Targets with no samples are left out, and a null average latency prints "--".
        foreach (var s in stats.Where(s => s.TotalSamples > 0))
        {
            string lat = s.AvgLatencyMs is null ? "--" : $"{s.AvgLatencyMs:F0}ms";
            sb.AppendLine($"{s.Target}: {lat} | perda {s.PacketLossPercent:F0}%");
        }
        if (lastSpeed != null)
            sb.AppendLine($"Download {lastSpeed.DownloadMbps:F1} Mbps | Upload {lastSpeed.UploadMbps:F1} Mbps");

        if (LatestInterfaceSample != null)
        {
            sb.AppendLine($"{LatestInterfaceSample.InterfaceName}: ↓{LatestInterfaceSample.DownloadMbps:F1} ↑{LatestInterfaceSample.UploadMbps:F1} Mbps agora");
            // Discarded and error packets are summed into one count, shown only when either is
            // above zero.
            if (InterfaceMonitor.TotalDiscardedPackets > 0 || InterfaceMonitor.TotalErrorPackets > 0)
                sb.AppendLine($" | {InterfaceMonitor.TotalDiscardedPackets + InterfaceMonitor.TotalErrorPackets} pacotes perdidos na placa");
        }

        // Appended without a newline because it is always the last line.
        if (LatestUpdateCheck is { HasUpdate: true, LatestVersion: not null } update)
            sb.Append($"⬆ Nova versão disponível: {update.LatestVersion}");

        // TrimEnd removes the trailing newline left by the last AppendLine.
        _trayIcon.SetTooltip(sb.ToString().TrimEnd());
    }

    private void ShowMainWindow()
    {
        Dispatcher.Invoke(() =>
        {
            // A new window is created when none exists or the previous one is no longer loaded,
            // such as after it was closed.
            if (_mainWindow == null || !_mainWindow.IsLoaded)
                _mainWindow = new MainWindow();

            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        });
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e) => ShowMainWindow();

    private async void RunSpeedTestMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await SpeedTest.RunOnceAsync(force: true);
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e) => Shutdown();

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling first ends the update loop's pending delay before the services are disposed.
        _updateCheckCts.Cancel();
        _trayIcon?.Dispose();
        Monitor?.Dispose();
        SpeedTest?.Dispose();
        InterfaceMonitor?.Dispose();
        base.OnExit(e);
    }
}
