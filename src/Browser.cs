namespace NorneVel;

/// <summary>Hands a link to the user's default browser, outside the app.</summary>
internal static class Browser
{
    /// <summary>The main window's own hand-off: http and https only, a launch failure ignored.</summary>
    public static void OpenInNewWindow(string url) => MainWindow.OpenExternally(url);
}
