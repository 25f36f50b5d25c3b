using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NorneVel;

/// <summary>
/// Keeps the app up to date — silently, and only when there's something
/// worth doing.
///
/// It asks one URL — /downloads/latest. When something is newer, it downloads it,
/// checks its hash, and starts it to take over. One detail that's easy to miss:
/// the old app exits only *after* the new one has been started.
/// </summary>
internal static class Updater
{
    private static readonly HttpClient Http = new(new HttpClientHandler())
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    private const string ManifestUrl = "https://www.updates.example/downloads/latest";

    private static string UpdateDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoRel", "update");

    private sealed class Manifest
    {
        public string? version { get; set; }
        public string? fileName { get; set; }
        public string? url { get; set; }
        public string? sha256 { get; set; }
        public string? notes { get; set; }
        public bool released { get; set; }
    }

    public static Version Current
    {
        get
        {
            try
            {
                var v = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (v is { Length: > 0 })
                {
                    // 8.0.0+65e8c56 -> compare only the human part.
                    var plus = v.IndexOf('+');
                    // Version.TryParse rejects the build-metadata suffix, so it is cut first;
                    // without it the fallback assembly version would always be used.
                    if (plus > 0) v = v[..plus];
                    if (Version.TryParse(v, out var parsed)) return parsed;
                }
            }
            catch { /* fall through */ }
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        }
    }

    /// <summary>Check, and if something newer is there, ask before spending anyone's time.</summary>
    public static async Task CheckAsync(Window? owner, bool notifyIfCurrent)
    {
        Manifest? m;
        try
        {
            var json = await Http.GetStringAsync(ManifestUrl);
            m = JsonSerializer.Deserialize<Manifest>(json);
        }
        catch (Exception ex)
        {
            if (notifyIfCurrent)
                MessageBox.Show(owner, "Couldn't check for updates — the site could not be reached.\n\n" + ex.Message,
                    "VelnoRel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (m is null || !m.released || string.IsNullOrWhiteSpace(m.version) || string.IsNullOrWhiteSpace(m.url))
        {
            if (notifyIfCurrent)
                MessageBox.Show(owner, "No update is being offered right now.",
                    "VelnoRel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // An unparseable version is treated the same as "not newer", so a malformed manifest can
        // never trigger an install.
        if (!Version.TryParse(m.version, out var latest) || latest <= Current)
        {
            if (notifyIfCurrent)
                MessageBox.Show(owner, $"VelnoRel {Current.ToString(3)} is up to date.",
                    "VelnoRel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!UpdatePrompt.Ask(owner, "VelnoRel", latest.ToString(latest.Build < 0 ? 2 : 3), m.notes))
        {
            // "Later" leaves the bar's "Restart to update" chip, whose click asks again.
            (owner as MainWindow)?.RedBar.ShowUpdateReady(true);
            return;
        }

        try
        {
            await DownloadAndSwapAsync(owner, m, latest);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner,
                "The update could not be installed, and nothing was changed — the app you are running is untouched.\n\n"
                + ex.Message + "\n\nYou can always download the current build from updates.example/download.",
                "VelnoRel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static async Task DownloadAndSwapAsync(Window? owner, Manifest m, Version latest)
    {
        Directory.CreateDirectory(UpdateDir);
        var name = Path.GetFileName(m.fileName ?? string.Empty);
        // Only the bare file name from the manifest is used; empty, "." or ".." fall back to a
        // generated name, e.g. VelnoRel-8.1.0.exe.
        var staged = Path.GetFullPath(Path.Combine(UpdateDir,
            name is { Length: > 0 } and not "." and not ".." ? name : $"VelnoRel-{latest}.exe"));
        // Re-checks that the resolved path still sits directly in the update folder before
        // anything is written there.
        if (!string.Equals(Path.GetDirectoryName(staged), Path.GetFullPath(UpdateDir).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The file name the site published for this build is not usable.");
        var part = staged + ".part";

        using (var res = await Http.GetAsync(m.url!, HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            await using var src = await res.Content.ReadAsStreamAsync();
            // The download goes to a .part file first so an interrupted transfer never leaves a
            // complete-looking installer behind.
            await using (var dst = File.Create(part)) await src.CopyToAsync(dst);
        }
        if (File.Exists(staged)) File.Delete(staged);
        File.Move(part, staged);

        // Never run what can't be verified: a build without a checksum is refused.
        if (string.IsNullOrWhiteSpace(m.sha256))
            throw new InvalidOperationException("This build was published without a checksum, so it cannot be "
                + "verified and will not be installed automatically.");

        // The hash is taken from the file on disk, after the move, so what is checked is exactly
        // what will be started.
        await using (var check = File.OpenRead(staged))
        {
            var hash = await SHA256.HashDataAsync(check);
            var actual = Convert.ToHexString(hash).ToLowerInvariant();
            // Comparison is case-insensitive in effect: both sides are lowercased hex and the
            // published value is trimmed.
            if (!string.Equals(actual, m.sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                // Closed first: Windows refuses to delete a file that is still open.
                check.Dispose();
                File.Delete(staged);
                throw new InvalidOperationException(
                    "The downloaded file does not match the checksum the site published, so it was deleted rather than installed.");
            }
        }

        // The installer is told this process id so it can wait for the exit before replacing
        // files; start must come before Shutdown or nothing would be left to run it.
        var pid = Environment.ProcessId;
        Process.Start(new ProcessStartInfo
        {
            FileName = staged,
            Arguments = $"--silent --wait-pid {pid} --relaunch",
            UseShellExecute = true,
            CreateNoWindow = true,
        });

        // The new build waits for this process to be gone before replacing it.
        Application.Current.Shutdown();
    }

    /// <summary>A quiet background check, a little while after the studio has finished opening.</summary>
    public static void CheckInBackground(Window? owner)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            // The owner must be non-null here; the check is marshalled to its dispatcher because
            // the dialog and message boxes need the UI thread.
            var disp = owner!.Dispatcher;
            // Exceptions are swallowed so a background check never surfaces an error the user
            // didn't ask for.
            await disp.InvokeAsync(async () => { try { await CheckAsync(owner, false); } catch { } });
        });
    }
}
