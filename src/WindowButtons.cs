using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NorneVel;

/// <summary>
/// WPF's <c>CanMinimize</c> also turns maximize off, which leaves an unmaximizable
/// window that snaps back to its old size. We keep minimize and remove only the
/// maximize box so the window maximizes normally.
/// </summary>
internal static class WindowButtons
{
    private const int GwlStyle = -16;
    private const int WsMaximizeBox = 0x00010000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    public static void RemoveMaximizeBox(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Before the window has been shown there is no handle yet; the call then does nothing,
            // so it must run after SourceInitialized or later.
            if (hwnd == 0) return;
            var style = GetWindowLong(hwnd, GwlStyle);
            // Only the maximize-box bit is cleared; every other style bit read from the window is
            // written back unchanged.
            SetWindowLong(hwnd, GwlStyle, style & ~WsMaximizeBox);
        }
        catch { /* cosmetic */ }
    }
}
