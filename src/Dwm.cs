using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NorneVel;

/// <summary>
/// Asks the desktop window manager for a dark title bar, so the frame matches the
/// dark page under it instead of standing out as a white strip.
/// </summary>
internal static class Dwm
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void ApplyDarkTitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Without a handle (before SourceInitialized) there is nothing to colour yet.
            if (hwnd == 0) return;
            var on = 1;
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref on, sizeof(int));
        }
        catch { /* cosmetic: older Windows keeps its light title bar */ }
    }
}
