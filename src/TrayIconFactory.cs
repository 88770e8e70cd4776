using System.Drawing;
using System.Drawing.Drawing2D;
using NetworkMonitor.App.Models;

namespace NetworkMonitor.App;

/// <summary>
/// Tray icons for each connection quality: a small filled circle in the colours of the window's
/// target cards.
/// </summary>
public static class TrayIconFactory
{
    /// <summary>
    /// Each icon is made once and kept, because NativeTrayIcon.SetIcon copies only its handle.
    /// </summary>
    private static readonly Dictionary<ConnectionQuality, Icon> Icons = new();

    public static Icon GetIcon(ConnectionQuality quality)
    {
        if (Icons.TryGetValue(quality, out Icon? icon))
        {
            return icon;
        }

        Color color = quality switch
        {
            ConnectionQuality.Good => Color.MediumSeaGreen,
            ConnectionQuality.Degraded => Color.Orange,
            ConnectionQuality.Down => Color.Crimson,
            _ => Color.Gray,
        };

        using var bitmap = new Bitmap(16, 16);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(color))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillEllipse(brush, 1, 1, 14, 14);
        }

        icon = Icon.FromHandle(bitmap.GetHicon());
        Icons[quality] = icon;
        return icon;
    }
}
