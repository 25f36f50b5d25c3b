/*
 * Persists the Image Studio's window placement, side-panel width, log height and selected tab as
 * indented JSON under the local application data folder. Load reads the file and range-checks the
 * values, falling back to defaults when the file is missing, unreadable or not a JSON object.
 * CaptureFrom refreshes the in-memory values from a live window, and Save writes them back while
 * swallowing any failure.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace NorneVel;

/// <summary>Everything the Image Studio remembers between runs, in %LocalAppData%.</summary>
internal sealed class StudioState
{
    private static string StateFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VelnoRel", "ImageStudio", "studio-state.json");

    public JsonObject? Window { get; set; }
    public double PanelWidth { get; set; } = 520;
    public double LogHeight { get; set; } = 190;
    public string Tab { get; set; } = "hero";

    public static StudioState Load()
    {
        try
        {
            var path = StateFile;
            if (!File.Exists(path)) return new StudioState();
            // A root that is an array or a scalar yields defaults.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o)
                return new StudioState();
            // A missing "tab" becomes "hero". A non-string "tab" makes the cast throw, so the
            // catch returns full defaults.
            var s = new StudioState
            {
                Window = o["window"] as JsonObject,
                Tab = (string?)o["tab"] ?? "hero",
            };
            // Out-of-range stored values are pulled into range: 2000 becomes 1400 and 100 becomes
            // 320, while a missing key keeps 520.
            s.PanelWidth = Clamp((double?)o["panelWidth"] ?? s.PanelWidth, 320, 1400);
            s.LogHeight = Clamp((double?)o["logHeight"] ?? s.LogHeight, 80, 900);
            return s;
        }
        catch { return new StudioState(); }
    }

    public void Save()
    {
        try
        {
            var path = StateFile;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var o = new JsonObject
            {
                ["window"] = Window?.DeepClone(),
                ["panelWidth"] = Math.Round(PanelWidth),
                ["logHeight"] = Math.Round(LogHeight),
                ["tab"] = Tab,
            };
            File.WriteAllText(path,
                o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* remembering is a courtesy, never a blocker */ }
    }

    /// <summary>
    /// NaN or infinity maps to the lower bound instead of passing through Math.Min and Math.Max.
    /// </summary>
    private static double Clamp(double v, double lo, double hi)
        => double.IsNaN(v) || double.IsInfinity(v) ? lo : Math.Max(lo, Math.Min(hi, v));

    public void CaptureFrom(Window w, double panelWidth, double logHeight, string tab)
    {
        // When Capture returns null, the previous placement is kept.
        Window = WindowPlacement.Capture(w) ?? Window;
        // A zero or negative size keeps the earlier value.
        if (panelWidth > 0) PanelWidth = panelWidth;
        if (logHeight > 0) LogHeight = logHeight;
        Tab = tab;
    }
}
