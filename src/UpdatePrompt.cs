/*
 * Builds and shows a modal update dialog entirely in code: a wrapped message naming the app and
 * version, optional release notes, and two buttons. The result is true only when the affirmative
 * button was clicked. Closing the window, choosing Later, or a failure to show the dialog all
 * return false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorneVel;

/// <summary>
/// The "there's an update" dialog — said warmly, in plain words, with a button
/// that reads as an echo of the question rather than a robot OK.
/// </summary>
internal static class UpdatePrompt
{
    public static bool Ask(Window? owner, string appName, string newVersion, string? notes)
    {
        var body = $"Good news! {appName} just got better. Version {newVersion} is ready "
                 + "whenever you are. It'll be back in a flash.";

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = body,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 21,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1b, 0x1b, 0x1b)),
        });
        // Notes appear only when they contain more than whitespace, and they are trimmed before
        // display.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            panel.Children.Add(new TextBlock
            {
                Text = notes.Trim(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x5a, 0x5a, 0x5a)),
            });
        }

        // IsDefault lets Enter click this button.
        var yes = new Button
        {
            Content = "Sounds great!",
            IsDefault = true,
            MinWidth = 124,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // IsCancel lets Escape close the dialog with DialogResult false.
        var later = new Button
        {
            Content = "Later",
            IsCancel = true,
            MinWidth = 90,
            Padding = new Thickness(14, 6, 14, 6),
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 20, 22, 18),
        };
        buttons.Children.Add(yes);
        buttons.Children.Add(later);

        // Two auto-height rows stack the text above the buttons. With SizeToContent.Height, the
        // window height follows their combined height while the width stays at 470.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(panel, 0);
        Grid.SetRow(buttons, 1);
        grid.Children.Add(panel);
        grid.Children.Add(buttons);

        var dlg = new Window
        {
            Title = "Update " + appName,
            Content = grid,
            SizeToContent = SizeToContent.Height,
            Width = 470,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.FromRgb(0xf3, 0xf3, 0xf3)),
        };
        // Owner is set only when one is given, which matches the CenterOwner choice above.
        if (owner is not null) dlg.Owner = owner;

        // This flag, rather than ShowDialog's nullable result, decides the answer, and only the
        // affirmative button's handler sets it.
        var said = false;
        yes.Click += (_, _) => { said = true; dlg.DialogResult = true; };
        later.Click += (_, _) => dlg.DialogResult = false;
        // If WPF refuses to show the dialog with InvalidOperationException, the update counts as
        // declined.
        try { dlg.ShowDialog(); } catch (InvalidOperationException) { return false; }
        return said;
    }
}
