using System.Text.Json.Nodes;
using System.Windows;

namespace NorneVel;

/// <summary>
/// A window's placement as JSON, <c>{ left, top, width, height, state }</c>, for windows
/// that keep it inside a larger settings file (the Image Studio's state).
/// </summary>
internal static class WindowPlacement
{
    /// <summary>The normal-state bounds and "max" or "normal"; null when there is nothing to capture.</summary>
    public static JsonObject? Capture(Window w)
    {
        try
        {
            // When maximized or minimized, RestoreBounds holds the normal-state rectangle.
            var b = w.WindowState == WindowState.Normal ? new Rect(w.Left, w.Top, w.Width, w.Height) : w.RestoreBounds;
            if (b.IsEmpty || double.IsNaN(b.Width) || double.IsNaN(b.Height)) return null;
            return new JsonObject
            {
                ["left"] = b.Left,
                ["top"] = b.Top,
                ["width"] = b.Width,
                ["height"] = b.Height,
                ["state"] = w.WindowState == WindowState.Maximized ? "max" : "normal",
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Whether the bounds meet the window's minimum size and overlap the virtual screen, so a
    /// window doesn't reopen off-screen if a monitor has been unplugged since.
    /// </summary>
    public static bool Fits(Window w, double left, double top, double width, double height) =>
        width >= w.MinWidth && height >= w.MinHeight
        && left + width > SystemParameters.VirtualScreenLeft
        && top + height > SystemParameters.VirtualScreenTop
        && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
        && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

    /// <summary>Applies a captured placement; null or unreadable leaves the window as it is.</summary>
    public static void Restore(Window w, JsonObject? p)
    {
        if (p == null) return;
        try
        {
            var left = (double)p["left"]!;
            var top = (double)p["top"]!;
            var width = (double)p["width"]!;
            var height = (double)p["height"]!;
            if (Fits(w, left, top, width, height))
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = left; w.Top = top; w.Width = width; w.Height = height;
            }
            if ((string?)p["state"] == "max") w.WindowState = WindowState.Maximized;
        }
        catch { /* unreadable: keep the default placement */ }
    }
}
