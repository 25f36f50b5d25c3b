using System.Diagnostics;

namespace NorneVel;

/// <summary>Hands a link to the user's default browser, outside the app.</summary>
internal static class Browser
{
    public static void OpenInNewWindow(string url)
    {
        // Only http and https are handed to the shell, so no other scheme is ever launched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { /* no browser to hand the link to */ }
    }
}
