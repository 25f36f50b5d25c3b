/*
 * Hosts the station's tuner page in a fixed, phone-sized WebView2 window and keeps browsing inside
 * a short list of hosts. The constructor sizes the window, tracks the topmost flag and defers
 * StartAsync until Loaded. StartAsync creates the environment, locks down its settings, wires the
 * navigation and message handlers, registers the page script and only then navigates. IsBranoTro
 * is the one host check shared by navigation and the message bridge, while OpenExternally hands
 * other web links to the shell. A start-up failure shows the offline panel instead of throwing,
 * and OnReload hides that panel and reloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace NorneVel;

/// <summary>
/// VelnoRel's own phone-sized window for the station's tuner page, hosted in WebView2.
///
/// <para>Only the station's own sites are browsed inside it; any other link opens in
/// the default browser. The page can post <c>open-praise</c> to bring the main
/// window forward.</para>
///
/// <para>WebView2's own data folder lives under
/// <c>%LOCALAPPDATA%\VelnoRel\WebView2</c>. Nothing else is stored here.</para>
/// </summary>
public partial class RadioWindow : Window
{
    private const string TunerUrl = "https://www.radio-host.example/app-tuner";
    private const double PhoneWidth = 412;
    private const double PhoneHeight = 892;
    private const double MaxScreenFraction = 0.90;

    private void SizeToScreen()
    {
        var wa = SystemParameters.WorkArea;
        // Each side is capped at the phone size or 90% of the work area, whichever is smaller, but
        // never goes below the XAML minimum: an 800-pixel-tall work area gives min(892, 720) =
        // 720, while a 1080-pixel one gives 892.
        Height = Math.Max(MinHeight, Math.Min(PhoneHeight, wa.Height * MaxScreenFraction));
        Width  = Math.Max(MinWidth,  Math.Min(PhoneWidth,  wa.Width  * MaxScreenFraction));
        // Setting the maxima to the computed size stops the user from dragging the window larger,
        // and with the maximize box removed later the size stays fixed.
        MaxHeight = Height;
        MaxWidth = Width;
    }

    /// <summary>
    /// Always-on-top <b>only while restored</b>: a minimized tuner drops its
    /// topmost flag so it does not stand above the other windows.
    /// </summary>
    private void TrackTopmost()
    {
        Topmost = true;
        // Every state change recomputes the flag, so restoring the window from minimized turns
        // topmost back on.
        StateChanged += (_, _) => Topmost = WindowState != WindowState.Minimized;
    }

    public RadioWindow()
    {
        InitializeComponent();
        SizeToScreen();
        TrackTopmost();
        // DwmSetWindowAttribute needs the HWND, which WPF does not create until
        // the Window has a source.
        SourceInitialized += (_, _) =>
        {
            Dwm.ApplyDarkTitleBar(this);
            WindowButtons.RemoveMaximizeBox(this);
        };
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // A WebView2 environment that cannot be created is the same offline
        // condition the page failure below reports, not a crash.
        try
        {
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelnoRel", "WebView2");
            // CreateDirectory does nothing when the folder already exists, so repeated starts do
            // not fail here.
            Directory.CreateDirectory(dataDir);

            // Lets the page's own element-based playback start without a second gesture.
            var opts = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
            };

            // A null browser folder makes WebView2 use the installed runtime, while the data
            // folder and the autoplay switch are fixed for this environment.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir, opts);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (Exception)
        {
            // Returning here leaves CoreWebView2 null, so a later Reload click only hides the
            // panel and loads nothing.
            OfflinePanel.Visibility = Visibility.Visible;
            return;
        }

        var c = Web.CoreWebView2;
        try { Web.DefaultBackgroundColor = Color.FromArgb(255, 11, 13, 20); }
        catch { /* Cosmetic only. */ }

        // Context menus, dev tools, the status bar and browser shortcuts are all turned off, so
        // the window acts as an app surface rather than a browser.
        c.Settings.AreDefaultContextMenusEnabled = false;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.AreBrowserAcceleratorKeysEnabled = false;

        // Appends the app version in three parts, for example "… NorneVel/2.4.1", so
        // the station can tell this host apart.
        try { c.Settings.UserAgent = c.Settings.UserAgent + " NorneVel/" + Updater.Current.ToString(3); }
        catch { /* The default user agent still works. */ }

        c.NewWindowRequested += (_, e) =>
        {
            // Every new-window request is swallowed whatever its host, so even a station link
            // opened in a new window goes to the default browser.
            e.Handled = true;
            OpenExternally(e.Uri);
        };

        c.WebMessageReceived += (_, e) =>
        {
            try
            {
                // Only messages from pages on the allowed hosts are read, and the payload must be
                // a JSON string such as {"action":"open-praise"}. A message that is not a string,
                // invalid JSON or a numeric action throws and lands in the catch below.
                if (!IsBranoTro(e.Source)) return;
                var payload = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(payload)) return;
                using var doc = JsonDocument.Parse(payload);
                if (!doc.RootElement.TryGetProperty("action", out var action)) return;
                if (action.GetString() == "open-praise") ShowMainWindow();
            }
            catch
            {
                // Receiving a bridge message must never disturb the radio stream.
            }
        };
        c.NavigationStarting += (_, e) =>
        {
            // Only targets starting with "http" are checked; other schemes pass to the WebView
            // unchanged.
            if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !IsBranoTro(e.Uri))
            {
                e.Cancel = true;
                OpenExternally(e.Uri);
            }
        };
        c.NavigationCompleted += (_, e) =>
        {
            // Navigations cancelled in the handler above complete with OperationCanceled, and
            // those do not raise the offline panel.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                OfflinePanel.Visibility = Visibility.Visible;
        };

        // Registered before the first Navigate, so the script runs on the tuner page's first
        // document and on every later one.
        try { await c.AddScriptToExecuteOnDocumentCreatedAsync(ShellChromeScript); }
        catch { /* The page remains usable without the native affordance. */ }

        OfflinePanel.Visibility = Visibility.Collapsed;
        c.Navigate(TunerUrl);
    }

    private static void ShowMainWindow()
    {
        try
        {
            var application = Application.Current;
            if (application is null) return;
            var main = application.MainWindow;
            // The application's MainWindow may be unset or may be this radio window, so the open
            // windows are searched for the first MainWindow instance instead; if none exists the
            // bridge does nothing.
            if (main is null || main is RadioWindow)
                foreach (Window candidate in application.Windows)
                    if (candidate is MainWindow) { main = candidate; break; }
            if (main is null || main is RadioWindow) return;
            // A minimized main window is restored before Show and Activate so that it actually
            // comes forward.
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Show();
            main.Activate();
        }
        catch
        {
            // The bridge is a convenience; it must never crash the embedded radio.
        }
    }

    private static bool IsBranoTro(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Schemes other than http and https are rejected before the host is looked at.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;
        var host = uri.Host.TrimEnd('.').ToLowerInvariant();
        foreach (var site in new[] { "radio-host.example", "sister-site.example", "partner-site.example" })
            if (host == site || host.EndsWith("." + site, StringComparison.Ordinal)) return true;
        return false;
    }

    private static void OpenExternally(string url)
    {
        // Anything other than an http or https URL is dropped, so only web links ever reach the
        // shell.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
        // UseShellExecute hands the URL to whatever the system has registered for it.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* No browser to hand the link to. */ }
    }

    private void OnReload(object sender, RoutedEventArgs e)
    {
        // The panel is hidden first; if the reload fails again, NavigationCompleted shows it once
        // more.
        OfflinePanel.Visibility = Visibility.Collapsed;
        Web.CoreWebView2?.Reload();
    }

    /// <summary>
    /// The script is injected through AddScriptToExecuteOnDocumentCreatedAsync, so it runs on each
    /// new document before the page's own scripts. The style id check and the data-kj-shell-wired
    /// marker keep it from adding the stylesheet or the handlers twice on one document. The
    /// observer it starts disconnects itself once the volume is wired, or after 30 seconds.
    /// </summary>
    private const string ShellChromeScript = """
(function () {
  var STYLE_ID = 'kj-shell-chrome';

  /* ── 1. NO QR CODES IN THE APP ──────────────────────────────────────────
     A QR plate is for a screen you are NOT holding: you scan it with a phone
     to carry the station somewhere else. In a window on the same desktop it is
     furniture. #dial-qr is the listen code, #dial-share the share plate.

     ── 2. THE VOLUME COMES BACK, AS A SPEAKER ────────────────────────────
     branoTro's footer player HAS a volume control — #kjPlayer .right .volume,
     a mute button and a range input. Its own stylesheet hides the whole .right
     block below 560px (kj-footer-player.js), which is every width this window
     will ever be. That is right for a phone, where the hardware buttons do the
     job, and wrong here, where there are none.

     So .right comes back with ONLY the volume inside it, and the volume becomes
     a speaker button with the slider in a panel above it. The slider is rotated
     rather than `writing-mode: vertical-*`: the rotation works on every
     Chromium this runtime might be, and the vertical writing mode for a range
     input does not.                                                          */
  var css = [
    '#dial-qr,#dial-share{display:none !important}',

    '#kjPlayer .right{display:flex !important;align-items:center;flex:0 0 auto;min-width:0}',
    '#kjPlayer .right > *{display:none !important}',
    '#kjPlayer .right .volume{display:flex !important;position:relative;gap:0}',
    '#kjPlayer .right .volume button{display:inline-flex !important}',

    /* The slider lives in a panel that hangs ABOVE the footer. */
    '#kjPlayer .right .volume input{',
      'position:absolute;bottom:calc(100% + 10px);left:50%;',
      'transform:translateX(-50%) rotate(-90deg);transform-origin:center;',
      'width:104px !important;margin:0;display:none;z-index:2147483000;',
    '}',
    '#kjPlayer .right .volume.kj-open input{display:block}',

    /* The panel behind it, drawn as the input's backdrop so there is only one
       element to position. 132px tall covers the 104px of rotated travel plus
       the thumb at either end. */
    '#kjPlayer .right .volume::after{',
      'content:"";position:absolute;bottom:calc(100% + 4px);left:50%;',
      'transform:translateX(-50%);width:40px;height:132px;border-radius:12px;',
      'background:#11151f;border:1px solid rgba(255,255,255,.14);',
      'box-shadow:0 10px 28px rgba(0,0,0,.55);display:none;',
    '}',
    '#kjPlayer .right .volume.kj-open::after{display:block}'
  ].join('');

  function addStyle() {
    if (document.getElementById(STYLE_ID)) return;
    var s = document.createElement('style');
    s.id = STYLE_ID;
    s.textContent = css;
    (document.head || document.documentElement).appendChild(s);
  }

  /* ── The speaker opens the panel ────────────────────────────────────────
     🔴 IT NO LONGER MUTES, AND THAT IS THE ONE THING THIS TAKES AWAY. The
     button's own handler toggles mute; the owner asked for "a speaker icon,
     when the user clicks on it a drop down box displays upward where they can
     adjust the volume". Letting both happen would mute the station every time
     somebody reached for the volume, which is worse than either alone. The
     slider's bottom end is silence, so nothing is actually unreachable.

     Capture phase, so branoTro's own listener never sees the click. */
  function wire() {
    var vol = document.querySelector('#kjPlayer .right .volume');
    if (!vol || vol.dataset.kjShellWired) return;
    var btn = vol.querySelector('button');
    if (!btn) return;
    vol.dataset.kjShellWired = '1';

    btn.addEventListener('click', function (e) {
      e.preventDefault();
      e.stopImmediatePropagation();
      vol.classList.toggle('kj-open');
    }, true);

    /* Anywhere else closes it, and so does Escape. A panel with no way out but
       the button that opened it is a trap on a window this small. */
    document.addEventListener('mousedown', function (e) {
      if (!vol.contains(e.target)) vol.classList.remove('kj-open');
    }, true);
    document.addEventListener('keydown', function (e) {
      if (e.key === 'Escape') vol.classList.remove('kj-open');
    }, true);
  }

  function start() {
    addStyle();
    wire();
    /* The footer player builds itself at runtime, so the volume may not exist
       when this first runs. Watch until it does, then stop watching — an
       observer left running on every mutation of a page that updates a clock
       is a cost for nothing. */
    var mo = new MutationObserver(function () {
      wire();
      if (document.querySelector('#kjPlayer .right .volume[data-kj-shell-wired]')) mo.disconnect();
    });
    try { mo.observe(document.documentElement, { childList: true, subtree: true }); } catch (e) { }
    setTimeout(function () { try { mo.disconnect(); } catch (e) { } }, 30000);
  }

  if (document.readyState === 'loading') {
    addStyle();
    document.addEventListener('DOMContentLoaded', start);
  } else {
    start();
  }
})();
""";
}
