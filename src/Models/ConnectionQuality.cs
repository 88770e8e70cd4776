/*
 * Connection states that StatsAggregator.Classify picks and TrayIconFactory turns into coloured
 * icons.
 */
namespace NetworkMonitor.App.Models;

public enum ConnectionQuality
{
    Unknown,
    Good,
    Degraded,
    Down,
}
