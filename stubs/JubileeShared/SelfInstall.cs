// STAND-IN: the maker's shared JubileeShared library is not served by any registry. This small
// replacement does the one job the app asks of it: the self-install hand-over that Updater starts
// as "<staged exe> --silent --wait-pid <pid> --relaunch". Written from its callers.
using System.Diagnostics;
using System.IO;

namespace JubileeShared;

public static class SelfInstall
{
    /// <summary>
    /// False for a normal start (no <c>--wait-pid</c>). Otherwise waits for that process to exit,
    /// copies this exe over %LocalAppData%\Programs\&lt;appName&gt;\&lt;exeName&gt;, starts the
    /// copy when <c>--relaunch</c> is given, and returns true. Opens no window.
    /// </summary>
    public static bool Handle(string[] args, string appName, string exeName)
    {
        var at = Array.IndexOf(args, "--wait-pid");
        if (at < 0) return false;

        if (at + 1 < args.Length && int.TryParse(args[at + 1], out var pid))
        {
            try { using var old = Process.GetProcessById(pid); old.WaitForExit(); }
            catch { /* already gone */ }
        }

        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return true;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", appName);
        var target = Path.Combine(dir, exeName);
        // A failed copy leaves the installed build as it was; it is still relaunched below.
        try
        {
            Directory.CreateDirectory(dir);
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, target, overwrite: true);
        }
        catch { }

        if (Array.IndexOf(args, "--relaunch") >= 0 && File.Exists(target))
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return true;
    }
}
