/*
 * Hosts the web app in a WPF window around a WebView2 control. The constructor restores the saved
 * size, wires mouse buttons, keyboard shortcuts and the app bar's events, and waits for Loaded to
 * start the web view. StartWebViewAsync builds the browser environment, keeps navigation to a
 * fixed set of hosts, sends other http links to the default browser, injects two page scripts and
 * turns JSON messages from pages into app actions. After every successful navigation and every
 * five minutes, the entitlements are re-read and applied to the app bar. Closing saves the
 * placement for the next launch.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace NorneVel;

public partial class MainWindow : Window
{
    /// <summary>
    /// The environment variable wins only when it is set and non-empty; an empty value falls back
    /// to the built-in home address.
    /// </summary>
    private static readonly string HomeUrl =
        Environment.GetEnvironmentVariable("VELNOREL_URL") is { Length: > 0 } u
            ? u
            : "https://www.home-site.example/";

    // Hosts that stay inside the app. Adding a service means adding it here, so that
    // a link is never quietly bounced out to the default browser instead.
    private static readonly string[] InternalDomains =
    {
        "home-site.example",
        "sister-one.example",
        "sister-two.example",
        "sister-three.example",
        "radio-site.example",
    };

    /// <summary>
    /// Created at the end of StartWebViewAsync, so it does not exist if the runtime failed to
    /// start.
    /// </summary>
    private DispatcherTimer? _entitlementTimer;
    /// <summary>
    /// Holds the one open studio window; Closed resets it to null so the next request creates a new
    /// one.
    /// </summary>
    private ImageStudioWindow? _imageStudio;

    private static bool IsInternal(string url)
    {
        // Relative or malformed strings are never internal.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // Other schemes such as file or data are rejected even if a host could be read from them.
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
        // A trailing dot is removed and the host is lower-cased, so "Home-Site.Example." compares
        // equal to the listed entry.
        var host = u.Host.TrimEnd('.').ToLowerInvariant();
        foreach (var d in InternalDomains)
            if (host == d || host.EndsWith("." + d, StringComparison.Ordinal)) return true;
        // Local hosts count as internal, so a locally served VELNOREL_URL stays in the app.
        return host is "localhost" or "127.0.0.1";
    }

    /// <summary>
    /// Placement is restored before the window is shown, so it opens at the saved position rather
    /// than moving after it appears.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        RestoreWindowPlacement();

        // SourceInitialized is raised once the native window handle exists and before the window
        // is first shown.
        SourceInitialized += (_, _) => Dwm.ApplyDarkTitleBar(this);

        // The update check starts only after the web view has started or the offline panel has
        // been shown.
        Loaded += async (_, _) =>
        {
            await StartWebViewAsync();
            Updater.CheckInBackground(this);
        };

        // Runs before the window goes away, so the placement saved is the one the user last saw.
        Closing += (_, _) =>
        {
            SaveWindowPlacement();
            RadioTuner.PutAway();
        };

        // Mouse back / forward buttons (5-way mice).
        PreviewMouseDown += (_, e) =>
        {
            // XButton1 is the mouse's back button and XButton2 its forward button. Marking the
            // event handled keeps it from reaching the page as well.
            if (e.ChangedButton == MouseButton.XButton1) { OnBack(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.ChangedButton == MouseButton.XButton2) { OnForward(this, new RoutedEventArgs()); e.Handled = true; }
        };

        // Both bar actions go through NavigateInternal, so a search term becomes a path resolved
        // against the home address. For example "a b" becomes "/search?q=a%20b".
        RedBar.NavigateRequested += NavigateInternal;
        RedBar.SearchRequested += q => NavigateInternal("/search?q=" + Uri.EscapeDataString(q));
        RedBar.RestartRequested += async () =>
        {
            // Check now and say so if there's nothing, so it never looks ignored.
            await Updater.CheckAsync(this, notifyIfCurrent: true);
        };

        // Keyboard shortcuts, for keyboards.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnReload(this, new RoutedEventArgs())), Key.F5, ModifierKeys.None));
        // These bindings fire only while focus is in a WPF element. When the page has focus,
        // Ctrl+G and Ctrl+U come back through the injected keydown script instead.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => RedBar.FocusCommandBar()), Key.K, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnReload(this, new RoutedEventArgs())), Key.R, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnBack(this, new RoutedEventArgs())), Key.Left, ModifierKeys.Alt));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnForward(this, new RoutedEventArgs())), Key.Right, ModifierKeys.Alt));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnHome(this, new RoutedEventArgs())), Key.Home, ModifierKeys.Alt));
        InputBindings.Add(new KeyBinding(new RelayCommand(async _ => await Updater.CheckAsync(this, notifyIfCurrent: true)), Key.U, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(async _ => await OpenImageStudioAsync()), Key.G, ModifierKeys.Control));
    }

    /// <summary>
    /// The order of steps matters: the environment first, then the settings and handlers, then the
    /// scripts, and only then the first Navigate. This way the handlers and scripts are in place
    /// for the first page.
    /// </summary>
    private async Task StartWebViewAsync()
    {
        // Per-user data folder: keeps us out of Program Files and keeps sessions between updates.
        var data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelnoRel", "WebView2");
        // Creates the whole folder path, and does nothing if it already exists.
        Directory.CreateDirectory(data);

        try
        {
            // The options apply to the whole browser environment, so they must be set before it is
            // created.
            var options = new CoreWebView2EnvironmentOptions
            {
                // Let pages start playback without waiting for a user gesture.
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
            };
            // Passing null as the browser folder uses the installed runtime. A missing runtime or
            // a locked data folder lands in the catch below.
            var env = await CoreWebView2Environment.CreateAsync(null, data, options);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // Returns before any handler or timer is set up, so the window shows only the offline
            // panel with the exception text.
            ShowOffline(
                "This app needs the Microsoft Edge WebView2 Runtime, which is normally already installed with Windows. " +
                "Install the free \"Evergreen\" runtime from Microsoft, then start VelnoRel again.\n\n" + ex.Message);
            return;
        }

        // EnsureCoreWebView2Async succeeded, so CoreWebView2 is set from here on.
        var core = Web!.CoreWebView2;

        // Colour WebView2 paints before the site's own pages arrive. Its default is white,
        // which leaves the black app bar sitting over a white sheet.
        try { Web.DefaultBackgroundColor = Color.FromArgb(255, 11, 13, 20); } catch { }

        // The browser's own context menu, developer tools, status bar and shortcut keys are
        // switched off. Zoom stays available.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        // For example "… NorneVel/1.4.2". If this fails, the default user agent is kept.
        try { core.Settings.UserAgent = core.Settings.UserAgent + " NorneVel/" + Updater.Current.ToString(3); } catch { }

        // Any link that opens a new window stays inside this one.
        core.NewWindowRequested += (_, e) =>
        {
            // Handling the event stops WebView2 from opening a popup window of its own.
            e.Handled = true;
            // This Navigate passes through NavigationStarting again, where the host is checked a
            // second time.
            if (IsInternal(e.Uri)) core.Navigate(e.Uri);
            else OpenExternally(e.Uri);
        };

        // Any link that tries to leave us goes to the real browser instead.
        core.NavigationStarting += (_, e) =>
        {
            // Only http and https addresses are checked. Other schemes, such as about: pages, go
            // ahead unchanged.
            if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !IsInternal(e.Uri))
            {
                // Cancelling makes NavigationCompleted report OperationCanceled, which the handler
                // below ignores.
                e.Cancel = true;
                OpenExternally(e.Uri);
            }
        };

        // Actions the page asks the app to perform, posted as JSON messages.
        core.WebMessageReceived += (_, e) =>
        {
            // Any failure, such as a non-JSON message, is swallowed, so a bad message never
            // reaches the app.
            try
            {
                // Messages are acted on only when the sending document is on an internal host.
                if (!IsInternal(e.Source)) return;
                var raw = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(raw)) return;
                using var doc = JsonDocument.Parse(raw);
                if (!doc.RootElement.TryGetProperty("action", out var a)) return;
                // Unknown actions and a null action string match no case and are ignored.
                switch (a.GetString())
                {
                    // The update check and the studio opening are fired without awaiting, so the
                    // message handler returns at once.
                    case "check-update": _ = Updater.CheckAsync(this, notifyIfCurrent: true); break;
                    case "radio-tuner":  RadioTuner.Open(this); break;
                    case "open-inspire": Browser.OpenInNewWindow("https://www.sister-three.example/"); break;
                    case "image-studio": _ = OpenImageStudioAsync(); break;
                }
            }
            catch { }
        };

        core.NavigationCompleted += (_, e) =>
        {
            // A cancelled navigation, such as an external link redirected to the default browser
            // or a page replaced by a newer navigation, does not count as offline. Passing null
            // keeps the panel's existing text.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                ShowOffline(null);
        };

        // On the radio site, its rail keeps only its navigation toggle and its own station
        // row, and gains a row leading back here.
        try
        {
            // Runs before each document's own scripts. It exits unless the host is the radio site.
            // It then adds a stylesheet that takes effect only once the rail has the ready class.
            // After load, or after 1.5 seconds if that comes first, each DOM change schedules at
            // most one sync per animation frame. Sync looks up the rail again, marks the kept row,
            // inserts the link row after the toggle if none is there, and adds the ready class.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(function () {
  var HOSTS = ['radio-site.example', 'www.radio-site.example'];
  if (HOSTS.indexOf(location.hostname.toLowerCase()) < 0) return;

  var STYLE_ID = 'jp-shell-rail';
  var PRAISE = 'https://www.home-site.example/';
  var KEEP = 'Jubilee Radio';          // their own row, by its data-tip
  /* The artwork the VelnoRel rail uses for the same row, served from that
     site so both rails carry the identical mark. Absolute: this runs on branoTro. */
  var PRAISE_ICON = 'https://www.home-site.example/images/rail/velnorel.png';

  function addStyle() {
    if (document.getElementById(STYLE_ID)) return;
    var s = document.createElement('style');
    s.id = STYLE_ID;
    /* Hide their rows EXCEPT the station's and the one we add. Keyed off marker
       classes rather than positions, so their rail can gain or lose rows without
       this hiding the wrong one. .is-head is the NAVIGATION toggle and stays. */
    /* 🔴 GATED ON .jp-shell-ready, WHICH sync() ADDS ONLY ONCE OUR ROW IS IN.
       Ungated, this stylesheet lands before the row does and the rail spends
       that moment showing the NAVIGATION toggle and nothing else — an empty
       rail, on someone else's site, every single page load. Gated, the reader
       sees branoTro's own rail until the instant ours is ready to replace it. */
    s.textContent =
      '.jir-rail.jp-shell-ready .jir-item:not(.is-head):not(.jp-shell-row):not(.jp-shell-keep){display:none !important}'
      + '.jir-rail.jp-shell-ready .jir-history{display:none !important}'
      + '.jir-item img.jp-shell-icon{width:22px;height:22px;flex-shrink:0;pointer-events:none;display:block}';
    (document.head || document.documentElement).appendChild(s);
  }

  function makeRow() {
    var a = document.createElement('a');
    a.className = 'jir-item jp-shell-row';
    a.href = PRAISE;
    a.setAttribute('data-tip', 'VelnoRel');
    a.setAttribute('rel', 'noopener');
    a.innerHTML =
      '<img class=""jp-shell-icon"" src=""' + PRAISE_ICON + '"" alt="""" aria-hidden=""true"" width=""22"" height=""22"">'
      + '<span class=""jir-label"">VelnoRel</span>';
    return a;
  }

  /* Mark their station row so the stylesheet keeps it. Re-applied on every pass:
     a React re-render hands back a fresh element without our class. */
  function keepTheirs(rail) {
    var rows = rail.querySelectorAll('.jir-item[data-tip]');
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].getAttribute('data-tip') === KEEP) rows[i].classList.add('jp-shell-keep');
    }
  }

  function sync() {
    var rail = document.querySelector('.jir-rail');
    if (!rail) return;
    keepTheirs(rail);
    if (!rail.querySelector('.jp-shell-row')) {
      // Directly after the NAVIGATION toggle, which is where their first row sits.
      var head = rail.querySelector('.jir-item.is-head');
      rail.insertBefore(makeRow(), head ? head.nextSibling : rail.firstChild);
    }
    rail.classList.add('jp-shell-ready');
  }

  /* 🔴 THE OBSERVER IS ON THE DOCUMENT AND IS NEVER DISCONNECTED, and both
     halves of that were arrived at by measuring, not by caution.

     branoTro SERVER-RENDERS the rail, so it is in the HTML before React runs.
     Insert into it at DOMContentLoaded and React hydrates over the top: the row
     is discarded (that is the React #418 hydration mismatch it logs) and the
     .jir-rail ELEMENT ITSELF is replaced — which orphans any observer scoped to
     it. An earlier version watched the rail element and stopped after its first
     successful insert; measured against the live site, the result was a rail
     with the NAVIGATION toggle and nothing else: their rows hidden by the
     stylesheet, ours already thrown away, and nothing left watching.

     So: find the rail fresh on every pass, watch the document, and keep
     watching. Throttled to one pass per animation frame, because this page has
     a running clock and would otherwise re-enter sync on every tick. */
  /* 🔴 NOTHING IS INSERTED UNTIL HYDRATION IS DONE. branoTro server-renders the
     rail; put a row into it while React is still hydrating and React finds a
     child it did not render, logs a hydration mismatch (#418) into THEIR console
     and throws the row away. Waiting costs a fraction of a second and leaves
     their page's error log alone, which is the least a guest owes a host.

     Ready is whichever comes first: the load event, or 1.5s — because load
     waits on every image, and this rail should not be held hostage to a slow
     one. */
  var ready = false;
  var queued = false;
  function schedule() {
    if (!ready || queued) return;
    queued = true;
    requestAnimationFrame(function () { queued = false; try { sync(); } catch (e) { } });
  }
  function markReady() { if (!ready) { ready = true; schedule(); } }

  function start() {
    addStyle();
    try {
      new MutationObserver(schedule).observe(document.documentElement, { childList: true, subtree: true });
    } catch (e) { }
    window.addEventListener('load', markReady);
    setTimeout(markReady, 1500);
  }

  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start);
  else start();
})();");
        }
        catch { }

        // Ctrl+G and Ctrl+U are caught in the page, which holds keyboard focus, and posted
        // back as messages.
        try
        {
            // Listens in the capture phase, so it runs before the page's own keydown handlers.
            // Only Ctrl without Alt or Meta counts. The key becomes a {action} JSON message that
            // WebMessageReceived handles.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                @"(function(){try{window.addEventListener('keydown',function(e){if(!e.ctrlKey||e.altKey||e.metaKey)return;var k=(e.key||'').toLowerCase();var a=k==='g'?'image-studio':(k==='u'?'check-update':null);if(!a)return;e.preventDefault();try{window.chrome.webview.postMessage(JSON.stringify({action:a}));}catch(_){}},true);}catch(_){}})();");
        }
        catch { }

        // Hidden here in case an earlier start attempt showed it.
        OfflinePanel!.Visibility = Visibility.Collapsed;
        core.Navigate(HomeUrl);

        // This handler is registered after the first Navigate is issued, but before that
        // navigation can complete. The first page load still refreshes the entitlements.
        core.NavigationCompleted += async (_, e) =>
        {
            if (e.IsSuccess) await RefreshEntitlementsAsync();
        };

        // Entitlements can change without a navigation, so re-read them periodically.
        _entitlementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // DispatcherTimer ticks on the UI thread, so RedBar can be updated directly.
        _entitlementTimer.Tick += async (_, _) => await RefreshEntitlementsAsync();
        _entitlementTimer.Start();
    }

    /// <summary>
    /// On any failure, including an exception from the bridge, default Entitlements are applied.
    /// The bar is reset rather than left showing the previous values.
    /// </summary>
    private async Task RefreshEntitlementsAsync()
    {
        // Returns without doing anything if the web view never started.
        var core = Web?.CoreWebView2;
        if (core == null) return;

        try
        {
            // The fetch is relative to the page now loaded, so it goes to that page's origin.
            // Without a stored token it is sent with no Authorization header. A failed request or
            // a non-2xx status yields the defaults. It goes through the studio's bridge because
            // ExecuteScriptAsync does not wait for a Promise; the reply is posted back as messages.
            var reply = await ImageStudio.CallAsync(core, id => ImageStudio.FetchScript("/backoffice/entitlements", id));

            // A reply that is not OK also applies the defaults.
            RedBar!.Apply(reply.Ok ? Entitlements.Parse(reply.Body) : new Entitlements());
        }
        catch
        {
            RedBar!.Apply(new Entitlements());
        }
    }

    /// <summary>
    /// Opens the image studio in a window of its own, or brings the open one forward.
    /// </summary>
    private async Task OpenImageStudioAsync()
    {
        // The studio is built on the main window's CoreWebView2, so it cannot open before the web
        // view has started.
        var core = Web?.CoreWebView2;
        if (core == null) return;
        if (_imageStudio != null)
        {
            // A minimised studio is restored first, because Activate alone would leave it
            // minimised.
            if (_imageStudio.WindowState == WindowState.Minimized) _imageStudio.WindowState = WindowState.Normal;
            _imageStudio.Activate();
            return;
        }
        // As an owned window it stays above the main window and is minimised along with it.
        _imageStudio = new ImageStudioWindow(core) { Owner = this };
        _imageStudio.Closed += (_, _) => _imageStudio = null;
        _imageStudio.Show();
    }

    private void NavigateInternal(string path)
    {
        var core = Web?.CoreWebView2;
        if (core == null) return;
        // The panel is hidden before the URL is checked, so it is hidden even when no navigation
        // follows.
        OfflinePanel!.Visibility = Visibility.Collapsed;
        var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? path
            : new Uri(new Uri(HomeUrl), path).AbsoluteUri;
        if (IsInternal(url)) core.Navigate(url);
    }

    /// <summary>
    /// Only absolute http or https addresses are handed to the shell. UseShellExecute makes Windows
    /// open the URL in the user's default browser. A failure to launch is swallowed.
    /// </summary>
    internal static void OpenExternally(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// With null, the panel keeps whatever detail text it already had.
    /// </summary>
    private void ShowOffline(string? detail)
    {
        if (detail != null) OfflineDetail!.Text = detail;
        OfflinePanel!.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Each button does nothing when there is no web view or no history in that direction.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) { if (Web?.CoreWebView2?.CanGoBack == true) Web.CoreWebView2.GoBack(); }
    private void OnForward(object sender, RoutedEventArgs e) { if (Web?.CoreWebView2?.CanGoForward == true) Web.CoreWebView2.GoForward(); }
    /// <summary>
    /// Reload and Home hide the offline panel first. A failed load brings it back through
    /// NavigationCompleted.
    /// </summary>
    private void OnReload(object sender, RoutedEventArgs e) { OfflinePanel!.Visibility = Visibility.Collapsed; Web?.CoreWebView2?.Reload(); }
    private void OnHome(object sender, RoutedEventArgs e) { OfflinePanel!.Visibility = Visibility.Collapsed; Web?.CoreWebView2?.Navigate(HomeUrl); }

    // ---- Window placement -------------------------------------------------

    private static string PlacementFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VelnoRel", "window.txt");

    /// <summary>
    /// Reads "left,top,width,height,state", for example "100,50,1280,800,max". A missing file,
    /// wrong field count or bad number leaves the default placement.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        try
        {
            // A missing file throws here and lands in the catch.
            var parts = File.ReadAllText(PlacementFile).Split(',');
            // Returns early unless there are exactly five fields.
            if (parts.Length != 5) return;
            // The invariant culture matches how the file is written, so a comma decimal separator
            // in the user's locale cannot split or break the numbers.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var left = double.Parse(parts[0], inv);
            var top = double.Parse(parts[1], inv);
            var w = double.Parse(parts[2], inv);
            var h = double.Parse(parts[3], inv);

            // Don't reopen off-screen if a monitor has been unplugged since.
            if (WindowPlacement.Fits(this, left, top, w, h))
            {
                // Manual startup location lets the saved Left and Top take effect.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left; Top = top; Width = w; Height = h;
            }
            // The window is maximised even when the saved bounds do not fit the current screens.
            if (parts[4] == "max") WindowState = WindowState.Maximized;
        }
        catch { /* first run, or unreadable: fall back to the default size */ }
    }

    /// <summary>
    /// The bounds are always the normal-state rectangle, so un-maximising after the next launch
    /// returns to the size the user last set.
    /// </summary>
    private void SaveWindowPlacement()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PlacementFile)!);
            // RestoreBounds gives the un-maximised rectangle when the window is maximised or
            // minimised.
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            // A window minimised at close is saved as "normal".
            var state = WindowState == WindowState.Maximized ? "max" : "normal";
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The "R" format writes doubles so they parse back to the same value.
            File.WriteAllText(PlacementFile, string.Join(",",
                bounds.Left.ToString("R", inv), bounds.Top.ToString("R", inv),
                bounds.Width.ToString("R", inv), bounds.Height.ToString("R", inv), state));
        }
        catch { /* never worth blocking quit over a few bytes of preference */ }
    }
}

/// <summary>
/// Wraps a delegate as an ICommand for the window's key bindings. It can always execute, so
/// CanExecuteChanged never needs to be raised and its add and remove do nothing.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    public RelayCommand(Action<object?> run) { _run = run; }
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run(parameter);
}
