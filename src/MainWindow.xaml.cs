/*
 * Shows per-target ping statistics, a latency chart, the latest speed test, live interface
 * throughput and an update banner. RefreshData is the hub. It takes the selected time window,
 * loads ping samples from App.Database, computes stats for each configured target, rebuilds the
 * chart and refreshes the speed panel. It runs on load, when the window becomes visible, on every
 * timer tick, on filter changes, on the refresh button and after a speed test. Closing only hides
 * the window, so visibility changes start and stop the timer and the interface-sample
 * subscription.
 */
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;
using NetworkMonitor.App.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Windows;
using System.Windows.Controls;

namespace NetworkMonitor.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks on the UI thread every 5 seconds, and is started and stopped with the window's
        /// visibility.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        /// <summary>
        /// BuildChart picks these by target index modulo the length, so a fourth target reuses the
        /// first colour (3 % 3 = 0).
        /// </summary>
        private static readonly OxyColor[] SeriesColors =
        [
            OxyColor.FromRgb(45, 108, 223),
            OxyColor.FromRgb(46, 204, 113),
            OxyColor.FromRgb(230, 126, 34),
        ];

        /// <summary>
        /// True while RunSpeedTest_Click awaits the test, so RefreshSpeedPanel leaves the "-- Mbps"
        /// placeholders and progress text alone on timer ticks.
        /// </summary>
        bool _speedTestInProgress;

        public MainWindow()
        {
            InitializeComponent();
            Closing += MainWindow_Closing;

            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5),
            };
            _refreshTimer.Tick += (_, _) => RefreshData();

            // App.UpdateStatusChanged is a static event, and a static event keeps its handler's
            // target reachable, so the handler is removed on Closed.
            App.UpdateStatusChanged += OnUpdateStatusChanged;
            Closed += (_, _) => App.UpdateStatusChanged -= OnUpdateStatusChanged;

            // Loaded does the first refresh, but the interface-sample subscription is made only in
            // the IsVisibleChanged handler.
            Loaded += (_, _) =>
            {
                RefreshData();
                RefreshUpdateBanner();
                _refreshTimer.Start();
            };

            // Because closing just hides the window, this pairs timer Start/Stop and
            // subscribe/unsubscribe, keeping at most one SampleCollected handler attached while
            // the window is shown.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    RefreshData();
                    _refreshTimer.Start();
                    App.InterfaceMonitor.SampleCollected += OnInterfaceSample;
                }
                else
                {
                    _refreshTimer.Stop();
                    App.InterfaceMonitor.SampleCollected -= OnInterfaceSample;
                }
            };
        }

        /// <summary>
        /// Marshals onto the window's dispatcher thread before touching banner controls.
        /// </summary>
        private void OnUpdateStatusChanged()
        {
            Dispatcher.Invoke(RefreshUpdateBanner);
        }

        /// <summary>
        /// Shows the banner only when a check exists, reports an update and has a version string;
        /// otherwise it collapses the banner.
        /// </summary>
        private void RefreshUpdateBanner()
        {
            var check = App.LatestUpdateCheck;
            if (check is not null && check.HasUpdate && check.LatestVersion is not null)
            {
                UpdateBannerText.Text = $"Nova versão disponível: {check.LatestVersion} — atualize quando puder.";
                UpdateBanner.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The button is disabled for the whole update. It is re-enabled only when the update
        /// reports failure, so the user can retry. The Progress created here posts status text back
        /// to the banner on the UI thread.
        /// </summary>
        private async void UpdateBannerButton_Click(object sender, RoutedEventArgs e)
        {
            var url = App.LatestUpdateCheck?.DownloadUrl;
            if (url is null) return;

            UpdateBannerButton.IsEnabled = false;
            var progress = new Progress<string>(text => UpdateBannerText.Text = text);
            var success = await App.PerformSelfUpdateAsync(url, progress);
            if (!success)
            {
                UpdateBannerButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the latest interface sample. The loss line sums the monitor's discarded and error
        /// packet totals and is blanked when that sum is zero.
        /// </summary>
        private void OnInterfaceSample(object? sender, Models.InterfaceSample sample)
        {
            Dispatcher.Invoke(() =>
            {
                InterfaceNameText.Text = sample.InterfaceName;
                InterfaceThroughputText.Text = $"↓ {sample.DownloadMbps:F1} Mbps   ↑ {sample.UploadMbps:F1} Mbps";
                var lost = App.InterfaceMonitor.TotalDiscardedPackets + App.InterfaceMonitor.TotalErrorPackets;
                InterfaceLossText.Text = lost > 0 ? $"{lost} pacotes perdidos na placa desde que o app abriu" : string.Empty;
            });
        }

        /// <summary>
        /// Cancelling the close keeps the window object alive. Hiding it raises IsVisibleChanged,
        /// which stops refreshing.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Returns a UTC cutoff for the checked filter, for example 13:30 at 14:00 UTC with 30
        /// minutes checked. Null means no cutoff.
        /// </summary>
        DateTime? GetSelectedSinceUtc()
        {
            if (Filter10Min.IsChecked == true) return DateTime.UtcNow.AddMinutes(-10);
            if (Filter30Min.IsChecked == true) return DateTime.UtcNow.AddMinutes(-30);
            if (Filter1Hour.IsChecked == true) return DateTime.UtcNow.AddHours(-1);
            return null;
        }

        /// <summary>
        /// Ignores checked events raised before the window has loaded; the Loaded handler does the
        /// first refresh anyway.
        /// </summary>
        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshData();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Clears the speed readouts and sets the in-progress flag before awaiting, so timer
        /// refreshes don't overwrite the placeholders.
        /// </summary>
        async void RunSpeedTest_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            button.IsEnabled = false;
            _speedTestInProgress = true;
            DownloadText.Text = "-- Mbps";
            UploadText.Text = "-- Mbps";

            var progress = new Progress<string>(text => LastSpeedTestText.Text = text);

            try
            {
                await App.SpeedTest.RunOnceAsync(progress: progress);
            }
            finally
            {
                // Runs even if the test throws. It clears the flag first so that RefreshData
                // redraws the speed panel from the database, then re-enables the button.
                _speedTestInProgress = false;
                RefreshData();
                button.IsEnabled = true;
            }
        }

        void RefreshData()
        {
            var since = GetSelectedSinceUtc();
            var samples = App.Database.GetPingSamples(since);

            // "Monitorando desde" — earliest sample actually in the database, falling back to
            // when this app session started if no samples exist yet.
            var earliest = App.Database.GetEarliestTimestamp() ?? App.AppStartedUtc;
            MonitoringSinceText.Text = $"Monitorando desde {earliest.ToLocalTime():dd/MM/yyyy HH:mm}";

            // Stats are computed for every configured target, even one with no samples in the
            // window; its view model then shows "sem dados".
            var targetNames = NetworkMonitorService.Targets.Select(t => t.Name).ToList();
            var stats = targetNames.Select(t => StatsAggregator.Compute(t, samples)).ToList();

            StatsPanel.ItemsSource = stats.Select(s => new TargetStatsViewModel(s)).ToList();

            BuildChart(samples, targetNames);
            RefreshSpeedPanel(since);
        }

        /// <summary>
        /// Builds a fresh PlotModel on each refresh and replaces the plot's model, so no points
        /// carry over between refreshes. Failed pings and samples without latency are skipped, so
        /// each line joins the successful samples on either side of a failure.
        /// </summary>
        void BuildChart(List<PingSample> samples, List<string> targetNames)
        {
            var model = new PlotModel
            {
                PlotAreaBorderColor = OxyColors.Transparent,
                TextColor = OxyColors.DimGray,
                DefaultFontSize = 11,
            };

            model.Axes.Add(new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                StringFormat = "HH:mm",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(30, 0, 0, 0),
                AxislineColor = OxyColors.LightGray,
            });

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Latência (ms)",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(30, 0, 0, 0),
                Minimum = 0,
            });

            for (int i = 0; i < targetNames.Count; i++)
            {
                var series = new LineSeries
                {
                    Title = targetNames[i],
                    Color = SeriesColors[i % SeriesColors.Length],
                    StrokeThickness = 1.6,
                    MarkerType = MarkerType.None,
                };

                foreach (var s in samples.Where(s => s.Target == targetNames[i] && s.Success && s.LatencyMs.HasValue))
                {
                    // Converts to local time so the HH:mm axis labels match the local clock.
                    series.Points.Add(DateTimeAxis.CreateDataPoint(s.TimestampUtc.ToLocalTime(), s.LatencyMs!.Value));
                }

                model.Series.Add(series);
            }

            model.Legends.Add(new Legend
            {
                LegendPosition = LegendPosition.TopLeft,
                LegendOrientation = LegendOrientation.Horizontal,
                LegendPlacement = LegendPlacement.Outside,
            });

            LatencyPlot.Model = model;
        }

        /// <summary>
        /// Shows the last element of the speed samples within the same window. With none it shows
        /// placeholders, and a missing download or upload value shows "falhou".
        /// </summary>
        void RefreshSpeedPanel(DateTime? since)
        {
            if (_speedTestInProgress) return;

            var speeds = App.Database.GetSpeedSamples(since);
            var latest = speeds.LastOrDefault();

            if (latest is null)
            {
                DownloadText.Text = "-- Mbps";
                UploadText.Text = "-- Mbps";
                LastSpeedTestText.Text = "nenhum teste ainda";
                return;
            }

            DownloadText.Text = latest.DownloadMbps.HasValue ? $"{latest.DownloadMbps:F1} Mbps" : "falhou";
            UploadText.Text = latest.UploadMbps.HasValue ? $"{latest.UploadMbps:F1} Mbps" : "falhou";
            LastSpeedTestText.Text = latest.TimestampUtc.ToLocalTime().ToString("dd/MM HH:mm");
        }
    }
}
