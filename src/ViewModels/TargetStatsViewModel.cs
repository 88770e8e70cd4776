/*
 * Turns one target's TargetStats into display strings and a status brush for a StatsPanel row.
 * With zero samples it shows a gray brush and placeholder text and skips every other field.
 * Otherwise the brush reflects packet loss, and the detail line depends on whether any reply had a
 * latency.
 */
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;
using System.Windows.Media;

namespace NetworkMonitor.App.ViewModels
{
    public sealed class TargetStatsViewModel
    {
        public string Target { get; }
        public Brush StatusBrush { get; }
        public string AvgLatencyText { get; }
        public string PacketLossText { get; }
        public string OutageText { get; }
        public string MinMaxJitterText { get; }

        public TargetStatsViewModel(TargetStats stats)
        {
            Target = stats.Target;

            if (stats.TotalSamples == 0)
            {
                StatusBrush = Brushes.Gray;
                AvgLatencyText = "sem dados";
                PacketLossText = "--";
                OutageText = "--";
                MinMaxJitterText = "sem amostras no período selecionado";
                return;
            }

            // Arms are tested in order, so 100% loss is crimson even though it also exceeds the
            // degraded threshold. Loss equal to DegradedLossPercent falls through to green.
            StatusBrush = stats.PacketLossPercent switch
            {
                >= 100 => Brushes.Crimson,
                > StatsAggregator.DegradedLossPercent => Brushes.Orange,
                _ => Brushes.MediumSeaGreen,
            };

            AvgLatencyText = stats.AvgLatencyMs.HasValue ? $"{stats.AvgLatencyMs:F0} ms" : "sem resposta";
            PacketLossText = $"{stats.PacketLossPercent:F1}%";
            OutageText = stats.OutageCount.ToString();
            // A null minimum latency means no sample got a reply, so min, max and jitter are
            // replaced by one message.
            MinMaxJitterText = stats.MinLatencyMs.HasValue
                ? $"mín {stats.MinLatencyMs:F0}ms · máx {stats.MaxLatencyMs:F0}ms · jitter {stats.JitterMs:F0}ms · {stats.TotalSamples} amostras"
                : "sem amostras com resposta";
        }
    }
}
