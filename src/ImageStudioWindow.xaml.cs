/*
 * Runs the three-tab Image Studio window, whose data comes from site calls made inside the main
 * window's WebView2 page through ImageStudio.CallAsync, with every outcome written to the
 * on-screen log. The constructor restores placement, panel width, log height and tab from
 * StudioState, and Closing captures them and saves them back. Heroes load on Loaded. Jobs and
 * personas each load on the first selection of their tab, and after that jobs reload only from
 * their refresh button. Picked reference files build up in _picked until a draft saves, and the
 * persona list is then redrawn from the roster plus the saved drafts.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace NorneVel;

/// <summary>
/// The Image Studio: album heroes, the generation jobs and the brand personas, read from the
/// site through the main window's signed-in page, with local drafts of new personas.
/// </summary>
public partial class ImageStudioWindow : Window
{
    // Relative to the page the main window shows, so each call goes to that site as its user.
    private const string HeroesPath = "/backoffice/image-studio/heroes";
    private const string PromptsPath = "/backoffice/image-studio/prompts";
    private const string JobsPath = "/backoffice/image-studio/jobs";
    private const string PersonasPath = "/backoffice/image-studio/personas";

    /// <summary>
    /// The main window's WebView2 core; every site call runs as an injected script in its page.
    /// </summary>
    private readonly CoreWebView2 _core;
    /// <summary>
    /// Loaded once at construction; it supplies the restored layout and collects the current one
    /// again on Closing.
    /// </summary>
    private readonly StudioState _state = StudioState.Load();
    /// <summary>
    /// Reference image paths gathered over any number of Add references clicks; they are cleared
    /// only after a draft saves, so a refused save keeps them for another try.
    /// </summary>
    private readonly List<string> _picked = new();
    /// <summary>
    /// The last heroes answer; OnPrompts falls back to its hero-less albums when nothing is
    /// selected.
    /// </summary>
    private List<ImageStudio.Album> _albums = new();
    private List<StudioPersonas.Persona> _roster = new();
    /// <summary>
    /// Each flag is set before its first read starts, so switching back to the tab never starts a
    /// second read, even if the first one failed.
    /// </summary>
    private bool _jobsRead, _personasRead;

    public ImageStudioWindow(CoreWebView2 core)
    {
        InitializeComponent();
        _core = core;

        // Applied before the window shows; saved bounds that don't fit the current screens keep
        // the default position, though a saved "max" state still maximizes.
        WindowPlacement.Restore(this, _state.Window);
        PanelColumn.Width = new GridLength(_state.PanelWidth);
        LogRow.Height = new GridLength(_state.LogHeight);
        // Picks the tab whose Tag matches the saved name, or the first tab when no tab matches.
        Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Tag == _state.Tab) ?? Tabs.Items[0];

        // The window handle exists only from SourceInitialized on, so the title bar can't be
        // darkened earlier.
        SourceInitialized += (_, _) => Dwm.ApplyDarkTitleBar(this);
        Loaded += async (_, _) => await ReadHeroesAsync();
        Closing += (_, _) =>
        {
            // The panel width and log height are read back from the Details and LogBox controls'
            // actual sizes, the counterparts of the column and row sized in the constructor.
            _state.CaptureFrom(this, Details.ActualWidth, LogBox.ActualHeight, SelectedTab);
            _state.Save();
        };
    }

    /// <summary>
    /// Tabs carry their names in Tag; "hero" is used when no tab with a string tag is selected.
    /// </summary>
    private string SelectedTab => (Tabs.SelectedItem as TabItem)?.Tag as string ?? "hero";

    // ---- Talking to the site ------------------------------------------------

    /// <summary>One call to the site; null (after a log line) when it fails or can't be read.</summary>
    private async Task<T?> CallAsync<T>(string path, string? bodyJson = null) where T : class
    {
        // A body makes the call a POST; without one it is a GET.
        var method = bodyJson == null ? "GET" : "POST";
        ImageStudio.Reply reply;
        try
        {
            // ImageStudio.CallAsync hands an id to this factory, so each script is built for that
            // call's id, which tags the messages the page posts back.
            reply = await ImageStudio.CallAsync(_core, id => bodyJson == null
                ? ImageStudio.FetchScript(path, id)
                : ImageStudio.PostScript(path, bodyJson, id));
        }
        catch (Exception ex)
        {
            // A call that throws is logged with the exception's message and yields null, like any
            // other failure.
            Log($"{method} {path}: {ex.Message}");
            return null;
        }
        // Every completed call is logged with the reply's error when it has one, else its status,
        // e.g. "GET /backoffice/image-studio/jobs: 200".
        Log($"{method} {path}: {reply.Error ?? reply.Status.ToString()}");
        if (!reply.Ok) return null;
        var answer = ImageStudio.Parse<T>(reply.Body);
        // A reply that arrived but can't be read as T is still null for the caller, with its own
        // log line.
        if (answer == null) Log($"{method} {path}: the answer could not be read");
        return answer;
    }

    private void Log(string line)
    {
        // Each line is stamped with local time, and the box scrolls so the newest line stays in
        // view.
        LogBox.AppendText($"{DateTime.Now:HH:mm:ss}  {line}\n");
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Each row shows its text and keeps its model object in Tag, which the selection handlers read
    /// back.
    /// </summary>
    private static ListBoxItem Row(string text, object item) => new() { Content = text, Tag = item };

    /// <summary>
    /// The read is started without awaiting, so tab switching isn't held up by the site call.
    /// </summary>
    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // The lists inside the tabs raise SelectionChanged too; only the tabs' own counts here.
        if (e.OriginalSource != Tabs) return;
        if (SelectedTab == "jobs" && !_jobsRead) { _jobsRead = true; _ = ReadJobsAsync(); }
        if (SelectedTab == "personas" && !_personasRead) { _personasRead = true; _ = ReadPersonasAsync(); }
    }

    // ---- Heroes -------------------------------------------------------------

    private async void OnRefreshHeroes(object sender, RoutedEventArgs e) => await ReadHeroesAsync();

    private async Task ReadHeroesAsync()
    {
        // A failed call returns here and leaves the summary and list from the last good read.
        var status = await CallAsync<ImageStudio.HeroStatus>(HeroesPath);
        if (status == null) return;
        var t = status.Totals;
        // E.g. totals 40, 25, 15 and 9 read "40 albums, 25 with a hero, 15 needing one (9 with a
        // cover)".
        HeroSummary.Text = $"{t.Albums} albums, {t.WithHero} with a hero, {t.NeedingHero} needing one "
            + $"({t.NeedingHeroWithCover} with a cover) · personas: {string.Join(", ", status.PersonaFolders)}";
        _albums = status.Albums;
        HeroList.Items.Clear();
        foreach (var a in _albums)
            HeroList.Items.Add(Row($"{a.Code}   {a.Title} — {a.ArtistName}   {(a.HasHero ? "hero" : "no hero")}", a));
    }

    private void OnHeroSelected(object sender, SelectionChangedEventArgs e)
    {
        // A selection change that leaves no selected row ends here and keeps the details as they
        // were.
        if ((HeroList.SelectedItem as ListBoxItem)?.Tag is not ImageStudio.Album a) return;
        // No Drive root sends drafts to the draft folder; an album with a mapped path shows it
        // with whether a file is already there; an album without one says so.
        var local = ImageStudio.JubileeDriveRoot() == null
            ? $"The Drive is not connected; drafts go to {ImageStudio.DraftRoot()}"
            : ImageStudio.DrivePathFor(a) is { } path
                ? $"{path} ({(File.Exists(path) ? "exists" : "not there yet")})"
                : "No local path for this album";
        Details.Text = $"{a.Code} — {a.Title}\n{a.ArtistName}\n\nCover: {a.Cover}\nHero: {a.Hero}\n\nLocal hero: {local}";
    }

    private async void OnPrompts(object sender, RoutedEventArgs e)
    {
        // The selected albums, or every album still without a hero when none is selected.
        var chosen = HeroList.SelectedItems.OfType<ListBoxItem>().Select(i => (ImageStudio.Album)i.Tag).ToList();
        // E.g. with nothing selected and 3 of 10 albums lacking a hero, the codes of those 3 are
        // sent.
        if (chosen.Count == 0) chosen = _albums.Where(a => !a.HasHero).ToList();
        var body = JsonSerializer.Serialize(new { codes = chosen.Select(a => a.Code) });
        var answer = await CallAsync<ImageStudio.PromptAnswer>(PromptsPath, body);
        if (answer == null) return;
        // A backend that isn't ready is only logged; the prompts in the answer are still shown.
        if (!answer.BackendReady) Log($"The backend is not ready: {answer.Reason}");
        if (answer.Queued.Count > 0) Log("Queued: " + string.Join(", ", answer.Queued));
        if (answer.Missing.Count > 0) Log("Missing: " + string.Join(", ", answer.Missing));
        // One block per prompt entry, with its key, status and source and then the prompt text,
        // separated by blank lines.
        Details.Text = string.Join("\n\n", answer.Prompts.Select(p => $"{p.Key} ({p.Value.Status}, {p.Value.Source})\n{p.Value.Prompt}"));
    }

    // ---- Jobs ---------------------------------------------------------------

    private async void OnRefreshJobs(object sender, RoutedEventArgs e) => await ReadJobsAsync();

    private async Task ReadJobsAsync()
    {
        var answer = await CallAsync<ImageStudio.JobAnswer>(JobsPath);
        if (answer == null) return;
        if (!answer.BackendReady) Log("The jobs backend is not ready");
        JobSummary.Text = string.Join(" · ", answer.Counts.Select(c => $"{c.Key} {c.Value}"))
            + $" · from {answer.Source}, generated {answer.Generated}";
        JobList.Items.Clear();
        foreach (var j in answer.Jobs)
        {
            // An image type missing from the answer's table shows its raw key instead of a label.
            var type = answer.ImageTypes.TryGetValue(j.ImageType, out var info) ? info.Label : j.ImageType;
            JobList.Items.Add(Row($"{j.Status}   {type}   {j.Title} — {j.ArtistName}   attempts {j.Attempts}", j));
        }
    }

    private void OnJobSelected(object sender, SelectionChangedEventArgs e)
    {
        if ((JobList.SelectedItem as ListBoxItem)?.Tag is not ImageStudio.Job j) return;
        Details.Text = $"{j.Title} — {j.ArtistName}\n\nPrompt:\n{j.Prompt}\n\nPrompt basis: {j.PromptBasis}\n"
            + $"Strategy: {j.Strategy}\nReference: {j.ReferenceUrl}{(j.ReferenceIsLocalFile ? " (local file)" : "")}\n"
            + $"Persona: {j.PersonaSlug}\nPriority: {j.Priority}\nResult: {j.ResultPath}";
    }

    // ---- Personas -------------------------------------------------------------

    private async Task ReadPersonasAsync()
    {
        // The local roster is kept unless no local models root exists, in which case the site's
        // roster replaces it.
        var roster = StudioPersonas.LocalRoster();
        // The site's roster stands in only when no master store is reachable from here.
        if (StudioPersonas.LocalModelsRoot() == null)
        {
            // A failed site call returns before _roster changes, so the list keeps what it already
            // showed.
            var answer = await CallAsync<StudioPersonas.Answer>(PersonasPath);
            if (answer == null) return;
            Log($"Personas from {answer.Source}: {answer.Totals.Personas} personas, "
                + $"{answer.Totals.WithBrief} with a brief, {answer.Totals.Albums} albums");
            roster = answer.Personas;
        }
        _roster = roster;
        ShowPersonas();
    }

    private void ShowPersonas()
    {
        PersonaList.Items.Clear();
        foreach (var p in _roster) PersonaList.Items.Add(Row($"{p.Name}   ({p.Slug})", p));
        // Drafts are listed after all roster entries, in the order LoadDrafts gives.
        foreach (var d in StudioPersonas.LoadDrafts()) PersonaList.Items.Add(Row($"{d.Name}   (draft)", d));
    }

    private void OnPersonaSelected(object sender, SelectionChangedEventArgs e)
    {
        // Rows hold either a roster persona or a draft; no selection leaves Details as it was.
        switch ((PersonaList.SelectedItem as ListBoxItem)?.Tag)
        {
            case StudioPersonas.Persona p:
                // A missing brief falls back to the local brief file for the slug, and then to the
                // one-line description.
                Details.Text = $"{p.Name} ({p.Slug})\n\n{p.Brief ?? StudioPersonas.LocalBrief(p.Slug) ?? p.OneLine}";
                break;
            case StudioPersonas.Draft d:
                Details.Text = $"{d.Name} (draft)\n\n{d.Brief}\n\nReferences:\n{string.Join("\n", d.References)}\n\n"
                    + $"Folder: {StudioPersonas.ReferenceDir(d.Slug)}";
                break;
        }
    }

    private void OnAddReferences(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Filter = "Images|*.png;*.jpg;*.jpeg;*.webp" };
        if (dlg.ShowDialog(this) != true) return;
        // New picks add to earlier ones rather than replacing them, so a file picked twice is
        // listed twice here.
        _picked.AddRange(dlg.FileNames);
        PickedCount.Text = $"{_picked.Count} references";
    }

    private void OnSaveDraft(object sender, RoutedEventArgs e)
    {
        try
        {
            // SaveDraft returns the slug, which is logged; a name with nothing to slug throws
            // ArgumentException.
            Log("Saved draft " + StudioPersonas.SaveDraft(DraftName.Text, DraftBrief.Text, _picked));
        }
        catch (ArgumentException ex)
        {
            // A blank name: the draft is not saved and nothing else changes.
            Log(ex.Message);
            return;
        }
        // The list is redrawn and the picked references are reset only after a save succeeds.
        ShowPersonas();
        _picked.Clear();
        PickedCount.Text = "0 references";
    }
}
