/*
 * Tests StudioState.Save and Load with a fresh LocalAppData root per test: a round trip, clamping
 * of stored sizes, and defaults for an unreadable file.
 */
using System.Text.Json.Nodes;
using NorneVel;
using Xunit;

namespace VelnoRel.Tests;

public class StudioStateTests : LocalAppData
{
    private string StateFile => AppData("ImageStudio", "studio-state.json");

    [Fact]
    public void Save_then_Load_round_trips()
    {
        var window = new JsonObject { ["left"] = 10, ["top"] = 20, ["width"] = 900, ["height"] = 600, ["state"] = "max" };
        // A panel width of 640.4 is read back as 640.
        new StudioState { Window = window, PanelWidth = 640.4, LogHeight = 250, Tab = "jobs" }.Save();

        var s = StudioState.Load();
        Assert.Equal(window.ToJsonString(), s.Window!.ToJsonString());
        Assert.Equal((640d, 250d, "jobs"), (s.PanelWidth, s.LogHeight, s.Tab));
    }

    [Fact]
    public void Load_clamps_out_of_range_sizes()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        File.WriteAllText(StateFile, """{ "panelWidth": 5000, "logHeight": 10 }""");

        var s = StudioState.Load();
        // 5000 is clamped down to 1400 and 10 up to 80; the missing tab becomes "hero".
        Assert.Equal((1400d, 80d, "hero"), (s.PanelWidth, s.LogHeight, s.Tab));
    }

    /// <summary>
    /// A JSON array is as unreadable as broken text; both give a null window, 520, 190 and "hero".
    /// </summary>
    [Theory]
    [InlineData("{ broken")]
    [InlineData("[1, 2]")]
    public void Load_gives_the_defaults_for_an_unreadable_file(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        File.WriteAllText(StateFile, text);

        var s = StudioState.Load();
        Assert.Null(s.Window);
        Assert.Equal((520d, 190d, "hero"), (s.PanelWidth, s.LogHeight, s.Tab));
    }
}
