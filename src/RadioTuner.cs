using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace NorneVel;

/// <summary>
/// Opens the station's tuner from the main desktop: the JubileeRadio tray app when
/// it is installed, otherwise a <see cref="RadioWindow"/> beside the main window.
/// </summary>
internal static class RadioTuner
{
    private const string TrayExe = "JubileeRadio.exe";
    private const string TrayShow = @"Local\JubileeRadioTray.Show";
    private const string TrayHide = @"Local\JubileeRadioTray.Hide";
    private static RadioWindow? _window;

    /// <summary>Closes the embedded tuner window and asks a running tray app to hide.</summary>
    public static void PutAway()
    {
        // Cleared even if Close throws, so the next Open builds a fresh window.
        try { _window?.Close(); } catch { /* The tray app already owns the playback state. */ }
        _window = null;

        // The tray app listens on this event to hide its window.
        try
        {
            // OpenExisting throws when no tray app has created the event; that is the normal case
            // without it.
            using var hide = EventWaitHandle.OpenExisting(TrayHide);
            hide.Set();
        }
        catch
        {
            // No tray app running; nothing to hide.
        }
    }

    public static void Open(Window owner)
    {
        // When the tray app starts, the embedded window is never opened, even if one is already
        // showing.
        if (LaunchTrayApp()) return;

        // IsLoaded rules out a window that was created but whose close has not yet cleared the
        // field.
        if (_window is { IsLoaded: true })
        {
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
            return;
        }

        // No Owner: a peer of MainWindow, not a child of it.
        _window = new RadioWindow { Owner = null };
        _window.Closed += (_, _) => _window = null;

        // Dock to the right of the main window, pulled back inside the work area
        // where it would run off it.
        var wa = SystemParameters.WorkArea;
        var preferredLeft = owner.Left + owner.Width + 12;
        // Flips to 12 px inside the right edge when docking would overflow, but never past the
        // left edge; with a 1920 area and a 412-wide tuner, Left becomes 1496.
        if (preferredLeft + _window.Width > wa.Right)
            preferredLeft = Math.Max(wa.Left, wa.Right - _window.Width - 12);
        var top = owner.Top;
        if (top + _window.Height > wa.Bottom)
            top = Math.Max(wa.Top, wa.Bottom - _window.Height - 12);
        _window.Left = preferredLeft;
        _window.Top = top;
        _window.Show();
    }

    private static bool LaunchTrayApp()
    {
        foreach (var path in CandidatePaths())
        {
            if (!File.Exists(path)) continue;
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return true; }
            catch { /* Try the next known package location. */ }
        }
        return false;
    }

    private static string[] CandidatePaths()
    {
        // An empty process path gives an empty candidate, which File.Exists rejects, so only the
        // LocalAppData copy is tried.
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
        var localTools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JubileeRadio");
        return
        [
            exeDir.Length == 0 ? "" : Path.Combine(exeDir, TrayExe),
            Path.Combine(localTools, TrayExe),
        ];
    }
}
