/*
 * Tests StudioPersonas with a fresh LocalAppData root per test: the local roster read from the
 * .models folder in the test output, saving and loading drafts, refusing names with nothing to
 * slug, and Slugify.
 */
using NorneVel;
using Xunit;

namespace VelnoRel.Tests;

public class StudioPersonasTests : LocalAppData
{
    [Fact]
    public void LocalRoster_reads_the_models_folder_beside_the_app()
    {
        // The models root is .models in the app's base directory, so this test relies on persona
        // files copied there.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, ".models"), StudioPersonas.LocalModelsRoot());

        var roster = StudioPersonas.LocalRoster();

        // Ordinal file order; the heading gives the name, else the slug is made pretty.
        Assert.Equal(new[] { "ash-vale", "nora-sky" }, roster.Select(p => p.Slug));
        Assert.Equal(new[] { "Ash Vale", "Nora Sky" }, roster.Select(p => p.Name));
        Assert.Null(roster[0].OneLine);
        Assert.Equal("A late-night voice over a city that never sleeps.", roster[1].OneLine);
        // LocalBrief gives the same text as the roster's Brief for a known slug, and null for an
        // unknown one.
        Assert.Equal(roster[1].Brief, StudioPersonas.LocalBrief("nora-sky"));
        Assert.Null(StudioPersonas.LocalBrief("nobody"));
    }

    [Fact]
    public void SaveDraft_then_LoadDrafts_keeps_drafts_newest_first_with_their_references()
    {
        var picked = Directory.CreateTempSubdirectory("velnorel-picked-").FullName;
        var face = Path.Combine(picked, "face.png");
        var notes = Path.Combine(picked, "notes.txt");
        File.WriteAllBytes(face, new byte[10]);
        // notes.txt isn't an image, and the expected references hold only face files, so it is not
        // kept.
        File.WriteAllText(notes, "not an image");

        Assert.Equal("first-one", StudioPersonas.SaveDraft("First One", "old", new[] { face, notes }));
        // The pause separates the two saves in time, so their newest-first order is clear.
        Thread.Sleep(5);
        // A null brief is stored as "".
        StudioPersonas.SaveDraft("Second", null!, Array.Empty<string>());
        // The same name again: the brief is replaced, and a same-named image of another size
        // is kept beside the first as "-2", while the same image again is not copied twice.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(picked, "b")).FullName, "face.png"), new byte[20]);
        // "first one!" slugs to first-one, so this updates the first draft: its name and brief
        // become the new ones, and the 20-byte face.png is kept as face-2.png.
        StudioPersonas.SaveDraft("first one!", "new", new[] { Path.Combine(picked, "b", "face.png"), face });

        var drafts = StudioPersonas.LoadDrafts();
        Assert.Equal(new[] { "second", "first-one" }, drafts.Select(d => d.Slug));
        Assert.Equal("", drafts[0].Brief);
        Assert.Equal(("first one!", "new"), (drafts[1].Name, drafts[1].Brief));
        Assert.Equal(new[] { "face-2.png", "face.png" }, drafts[1].References);
        Assert.Equal(20, new FileInfo(Path.Combine(StudioPersonas.ReferenceDir("first-one"), "face-2.png")).Length);
        Assert.StartsWith(AppData("ImageStudio", "personas"), StudioPersonas.ReferenceDir("first-one"));
        Directory.Delete(picked, true);
    }

    [Fact]
    public void SaveDraft_refuses_a_name_with_nothing_to_slug()
    {
        // " !? " slugs to "", so no draft is written.
        var ex = Assert.Throws<ArgumentException>(() => StudioPersonas.SaveDraft(" !? ", "brief", Array.Empty<string>()));
        Assert.Equal("A persona needs a name.", ex.Message);
        Assert.Empty(StudioPersonas.LoadDrafts());
    }

    /// <summary>
    /// Runs of spaces and punctuation become one hyphen with none left at either end, and the
    /// 65-character name is cut to 60, ending in "abcde".
    /// </summary>
    [Theory]
    [InlineData("Hello,  World!", "hello-world")]
    [InlineData("  ", "")]
    [InlineData("abcdefghij-abcdefghij-abcdefghij-abcdefghij-abcdefghij-abcdefghij",
                "abcdefghij-abcdefghij-abcdefghij-abcdefghij-abcdefghij-abcde")]
    public void Slugify_makes_a_safe_folder_name_of_at_most_sixty(string raw, string slug)
        => Assert.Equal(slug, StudioPersonas.Slugify(raw));
}
