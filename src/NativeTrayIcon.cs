/*
 * Shows an icon in the Windows notification area and turns its mouse callbacks into .NET events,
 * using a hidden window built by HwndSource as the receiver. The constructor creates the window
 * and a single NOTIFYICONDATA record that every later call edits in place. Nothing appears until
 * SetIcon or SetTooltip first calls Push, which adds the icon; later calls modify it. ShowBalloon
 * briefly sets the info flag on the same record, and Dispose removes the icon only if it was
 * added.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace NetworkMonitor.App;

/// <summary>
/// Minimal Win32 NotifyIcon (system tray) + balloon-tip wrapper built on raw P/Invoke + a hidden
/// <see cref="HwndSource"/> window, without depending on <c>System.Windows.Forms.NotifyIcon</c>.
/// </summary>
public sealed class NativeTrayIcon : IDisposable
{
    /// <summary>
    /// The shell posts this message to the hidden window for mouse activity on the icon; it is
    /// stored in uCallbackMessage and matched in WndProc.
    /// </summary>
    private const int WM_TRAYICON = 0x8001;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_LBUTTONDBLCLK = 0x0203;
    private const uint WM_RBUTTONUP = 0x0205;

    private const int NIM_ADD = 0x0;
    private const int NIM_MODIFY = 0x1;
    private const int NIM_DELETE = 0x2;

    private const int NIF_MESSAGE = 0x1;
    private const int NIF_ICON = 0x2;
    private const int NIF_TIP = 0x4;
    private const int NIF_INFO = 0x10;

    private const int NIIF_INFO = 0x1;
    private const int NIIF_WARNING = 0x2;

    private readonly HwndSource _source;

    public event Action? DoubleClick;
    public event Action<Point>? RightClick;

    public IntPtr WindowHandle => _source.Handle;

    public NativeTrayIcon(string initialTooltip)
    {
        // The window only receives callback messages. Its handle becomes hWnd in the record, which
        // tells the shell where to post WM_TRAYICON.
        var wndParams = new HwndSourceParameters("DalvoTecTrayWindow")
        {
            Width = 0,
            Height = 0,
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP (not visible)
            ExtendedWindowStyle = 0x00000080,         // WS_EX_TOOLWINDOW (no taskbar entry)
        };

        _source = new HwndSource(wndParams);
        // From here on WndProc sees every message of the hidden window, but it reacts only to
        // WM_TRAYICON.
        _source.AddHook(WndProc);

        // hWnd and uID 1 identify this icon in every later Shell_NotifyIcon call, so both must
        // stay the same across add, modify and delete. hIcon stays zero until SetIcon.
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _source.Handle,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAYICON,
            szTip = Truncate(initialTooltip),
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };
    }

    private NOTIFYICONDATA _data;
    /// <summary>
    /// Set only when NIM_ADD succeeds. While it is false, Push keeps retrying the add and Dispose
    /// skips the delete.
    /// </summary>
    private bool _added;

    public void ShowBalloon(string title, string text, bool isWarning = false)
    {
        // NIF_INFO makes this modify show the balloon from szInfo, szInfoTitle and dwInfoFlags;
        // the other flags resend the current callback message, icon and tooltip as well.
        _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_INFO;
        _data.szInfo = text.Length > 255 ? text[..255] : text;       // NIIF_INFO max 255 chars
        _data.szInfoTitle = title.Length > 63 ? title[..63] : title; // max 63 chars
        _data.dwInfoFlags = isWarning ? NIIF_WARNING : NIIF_INFO;

        Shell_NotifyIcon(NIM_MODIFY, ref _data);
        _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP; // reset so future modifies don't reshow the balloon
    }

    public void SetIcon(Icon icon)
    {
        _data.hIcon = icon.Handle;
        Push();
    }

    public void SetTooltip(string text)
    {
        _data.szTip = Truncate(text);
        Push();
    }

    private void Push()
    {
        if (!_added)
        {
            // A failed add leaves _added false, so the next SetIcon or SetTooltip tries NIM_ADD
            // again.
            _added = Shell_NotifyIcon(NIM_ADD, ref _data);
        }
        else
        {
            Shell_NotifyIcon(NIM_MODIFY, ref _data);
        }
    }

    /// <summary>
    /// Example: a 200-character tooltip keeps its first 127 characters.
    /// </summary>
    private static string Truncate(string text) => text.Length <= 127 ? text : text[..127]; // szTip max 128 chars (includes NUL)

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_TRAYICON)
        {
            // With no version set (uTimeoutOrVersion is 0), lParam carries the mouse message
            // itself.
            uint mouseMsg = (uint)lParam.ToInt64();

            switch (mouseMsg)
            {
                // Both a left-button release and a double-click raise DoubleClick.
                case WM_LBUTTONUP:
                case WM_LBUTTONDBLCLK:
                    DoubleClick?.Invoke();
                    handled = true;
                    break;

                case WM_RBUTTONUP:
                    // The cursor's screen coordinates at the time the message is handled are what
                    // RightClick handlers receive.
                    GetCursorPos(out POINT p);
                    SetForegroundWindow(_source.Handle); // required so the tray popup menu dismisses correctly when focus is lost elsewhere
                    RightClick?.Invoke(new Point(p.X, p.Y));
                    handled = true;
                    break;
            }
        }

        // Zero is returned for every message; only handled decides whether HwndSource passes the
        // message on.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_added)
        {
            // The icon is deleted first, while hWnd in the record still names a live window.
            Shell_NotifyIcon(NIM_DELETE, ref _data);
        }

        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        /// <summary>
        /// cbSize tells the shell which layout it is receiving, and this struct ends at
        /// dwInfoFlags.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;

        /// <summary>
        /// The SizeConst values 128, 256 and 64 set the inline buffer sizes, which is why Truncate
        /// and ShowBalloon cap strings at one less.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;

        public int dwState;
        public int dwStateMask;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;

        public int uTimeoutOrVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;

        public int dwInfoFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
