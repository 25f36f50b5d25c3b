/*
 * Builds the strip for privileged users from an Entitlements value and turns its clicks and
 * keystrokes into three events for the host: NavigateRequested with a route, SearchRequested with
 * a trimmed query, and RestartRequested. Apply refills every part each time it is called. The
 * focus and key handlers all call UpdateCommandHint to keep the placeholder in step with the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorneVel;

/// <summary>
/// The strip above the navigation, for privileged users.
///
/// A switchboard: the openable modules, with the Back Office always first.
/// Env chip, who-is-speaking, counters, quick command, the update chip —
/// those are about the whole session, not one module. The counters point at
/// the Back Office.
/// </summary>
public partial class PrivilegedBar : UserControl
{
    public event Action<string>? NavigateRequested;
    public event Action<string>? SearchRequested;
    public event Action? RestartRequested;

    public PrivilegedBar()
    {
        InitializeComponent();
        // Sets the hint once before any focus or key event has fired, so an empty, unfocused box
        // shows it from the start.
        UpdateCommandHint();
    }

    public void Apply(Entitlements ent)
    {
        Visibility = ent.Privileged ? Visibility.Visible : Visibility.Collapsed;
        // A user who is not privileged gets a collapsed control and nothing below runs, so text,
        // modules and counts from an earlier call stay as they were.
        if (!ent.Privileged) return;

        EnvText.Text = (ent.Environment ?? "").ToUpperInvariant();
        // Matched ignoring case, so "production" and "PRODUCTION" both pick the first brush; any
        // other value, null included, picks the second.
        var prod = string.Equals(ent.Environment, "Production", StringComparison.OrdinalIgnoreCase);
        EnvChip.Background = new SolidColorBrush(prod ? Color.FromRgb(0x7F, 0x1B, 0x15)
                                                       : Color.FromRgb(0xC7, 0x78, 0x00));

        var who = ent.User?.DisplayName;
        if (string.IsNullOrWhiteSpace(who)) who = ent.User?.Email ?? "";
        // The display name comes first, then the email; when both are blank only the tier label
        // shows, otherwise the name and the tier are joined by a middle dot.
        WhoText.Text = string.IsNullOrWhiteSpace(who) ? ent.TierLabel : $"{who} · {ent.TierLabel}";

        // Clearing first lets Apply run again without piling up duplicate buttons.
        ModuleList.Items.Clear();
        foreach (var m in ent.Modules)
        {
            if (!m.Openable) continue; // roadmap modules are listed by the Back Office, not here
            var btn = new Button { Content = m.Label, Style = (Style)Resources["ModuleButton"] };
            btn.ToolTip = string.IsNullOrWhiteSpace(m.Blurb) ? m.Label : $"{m.Blurb}  (spec §{m.Spec})";
            btn.Tag = m.Href;
            // Tag is read at click time, not when the button is built, and a module with a blank
            // Href gets a button that does nothing.
            btn.Click += (_, _) => { if (btn.Tag is string href && !string.IsNullOrWhiteSpace(href)) NavigateRequested?.Invoke(href); };
            ModuleList.Items.Add(btn);
        }

        // Always available: the Back Office carries what has no tile of its own.
        var back = new Button { Content = "Back Office", Style = (Style)Resources["ModuleButton"], FontWeight = FontWeights.Bold };
        back.ToolTip = "Every module, including the ones still on the roadmap";
        back.Click += (_, _) => NavigateRequested?.Invoke("/backoffice");
        // Inserted after the loop at index zero, so it sits ahead of every module button.
        ModuleList.Items.Insert(0, back);

        QueueCount.Text = ent.Counts.Queue.ToString();
        // The counts are written even while their badges are hidden; the queue count has no badge
        // toggle here.
        ReworkBadge.Visibility = ent.Counts.Rework > 0 ? Visibility.Visible : Visibility.Collapsed;
        ReworkCount.Text = ent.Counts.Rework.ToString();
        BellBadge.Visibility = ent.Counts.Notifications > 0 ? Visibility.Visible : Visibility.Collapsed;
        BellCount.Text = ent.Counts.Notifications.ToString();
    }

    public void ShowUpdateReady(bool ready) =>
        UpdateButton.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;

    public void FocusCommandBar()
    {
        CommandBox.Focus();
        CommandBox.SelectAll();
    }

    private void UpdateCommandHint()
    {
        CommandHint.Visibility = string.IsNullOrEmpty(CommandBox.Text) && !CommandBox.IsKeyboardFocused
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCommandFocus(object sender, KeyboardFocusChangedEventArgs e) => UpdateCommandHint();
    private void OnCommandBlur(object sender, KeyboardFocusChangedEventArgs e) => UpdateCommandHint();

    private void OnCommandKey(object sender, KeyEventArgs e)
    {
        UpdateCommandHint();
        if (e.Key == Key.Escape)
        {
            CommandBox.Text = "";
            // Focus is dropped before the hint is recomputed, because the hint stays hidden while
            // the box has keyboard focus.
            Keyboard.ClearFocus();
            UpdateCommandHint();
            return;
        }
        if (e.Key != Key.Enter) return;
        var q = CommandBox.Text?.Trim();
        // Blank or whitespace input raises nothing, and the text stays in the box after a search.
        if (string.IsNullOrWhiteSpace(q)) return;
        SearchRequested?.Invoke(q);
    }

    private void OnBell(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("/backoffice");
    private void OnQueue(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("/backoffice");
    private void OnUpdate(object sender, RoutedEventArgs e) => RestartRequested?.Invoke();
}
