/*
 * Reads persona briefs from a markdown store on disk and keeps draft personas in the user's local
 * app-data folder. For the store, ModelRoots lists candidate folders, LocalModelsRoot picks the
 * first that exists, and LocalRoster turns each model_*.md file into a Persona with a title and
 * summary taken from its text. Each draft is a folder holding persona.json and a references
 * subfolder. SaveDraft re-reads every draft through LoadDrafts to find a match by slug, copies in
 * new images, then rewrites the JSON. Read errors are swallowed, so bad files are skipped rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace NorneVel;

/// <summary>
/// Brand personas — read from the master store at .models/, and (new in 8.11)
/// draft personas that live in the desktop app's own data folder: a name, a brief
/// and reference images, saved without writing to the master store.
/// </summary>
internal static class StudioPersonas
{
    /// <summary>
    /// Case-insensitive matching lets persona.json load even if its keys differ in case, and
    /// indented output keeps the files written by SaveDraft readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// LocalRoster fills only Slug, Name, HasBrief, BriefBytes, OneLine and Brief, so the image
    /// fields and Albums keep their defaults there.
    /// </summary>
    public sealed class Persona
    {
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("codePrefix")] public string? CodePrefix { get; set; }
        [JsonPropertyName("albums")] public int Albums { get; set; }
        [JsonPropertyName("cardImage")] public string? CardImage { get; set; }
        [JsonPropertyName("avatarImage")] public string? AvatarImage { get; set; }
        [JsonPropertyName("sampleCover")] public string? SampleCover { get; set; }
        [JsonPropertyName("hasBrief")] public bool HasBrief { get; set; }
        [JsonPropertyName("briefBytes")] public int BriefBytes { get; set; }
        [JsonPropertyName("oneLine")] public string? OneLine { get; set; }
        [JsonPropertyName("brief")] public string? Brief { get; set; }
    }

    public sealed class Totals
    {
        [JsonPropertyName("personas")] public int Personas { get; set; }
        [JsonPropertyName("withBrief")] public int WithBrief { get; set; }
        [JsonPropertyName("albums")] public int Albums { get; set; }
    }

    public sealed class Answer
    {
        [JsonPropertyName("modelsDir")] public string? ModelsDir { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("totals")] public Totals Totals { get; set; } = new();
        [JsonPropertyName("personas")] public List<Persona> Personas { get; set; } = new();
    }

    // ---- local read ----------------------------------------------------

    /// <summary>The persona's brief text, read from the local .models/ store.</summary>
    public static string? LocalBrief(string slug)
    {
        // Roots are tried in the order ModelRoots yields them, and the first one holding the file
        // wins; an error on one root moves on to the next.
        foreach (var root in ModelRoots())
            try
            {
                var file = Path.Combine(root, "model_" + slug + ".md");
                if (File.Exists(file)) return File.ReadAllText(file);
            }
            catch { }
        return null;
    }

    /// <summary>
    /// The personas, read live from the master store. Returns an empty
    /// list when the store isn't found.
    /// </summary>
    public static List<Persona> LocalRoster()
    {
        string? dir = LocalModelsRoot();
        var list = new List<Persona>();
        if (dir == null) return list;

        try
        {
            // Ordinal sorting gives a stable roster order that does not depend on culture.
            foreach (var file in Directory.GetFiles(dir, "model_*.md").OrderBy(f => f, StringComparer.Ordinal))
            {
                // Strips the "model_" prefix, so "model_north-star.md" gives the slug
                // "north-star".
                string slug = Path.GetFileNameWithoutExtension(file)["model_".Length..];
                string text;
                // An unreadable file is left out instead of ending the whole scan.
                try { text = File.ReadAllText(file); } catch { continue; }

                list.Add(new Persona
                {
                    Slug = slug,
                    Name = TitleFrom(text) ?? PrettySlug(slug),
                    HasBrief = true,
                    BriefBytes = text.Length,
                    OneLine = OneLineFrom(text),
                    Brief = text,
                });
            }
        }
        catch { }

        return list;
    }

    private static string? TitleFrom(string text)
    {
        // Finds the first heading line containing a dash or em dash and keeps the text after that
        // dash, so "# Model 3 — Ana Maria" gives "Ana Maria"; Trim also removes a trailing \r from
        // CRLF files.
        var m = Regex.Match(text, @"^#\s*.*?[—-]\s*(.+)$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static string? OneLineFrom(string text)
    {
        // Singleline lets the bold text after the "1. The one-sentence read" heading span lines,
        // and the replace then folds its line breaks and runs of spaces into single spaces.
        var m = Regex.Match(text, @"##\s*1\.\s*The one-sentence read\s*\*\*(.+?)\*\*", RegexOptions.Singleline);
        return m.Success ? Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim() : null;
    }

    /// <summary>
    /// Capitalises each hyphen-separated word, so "north-star" becomes "North Star"; empty pieces
    /// from doubled hyphens stay empty.
    /// </summary>
    private static string PrettySlug(string slug)
        => string.Join(" ", slug.Split('-').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));

    /// <summary>
    /// The fixed path is yielded without any check, so DirSafe is what skips it when it is absent.
    /// </summary>
    public static string? LocalModelsRoot()
        => ModelRoots().FirstOrDefault(DirSafe);

    private static bool DirSafe(string dir)
    {
        try { return Directory.Exists(dir); } catch { return false; }
    }

    private static IEnumerable<string> ModelRoots()
    {
        // This fixed location is offered first and so takes priority over any folder found by
        // walking up.
        yield return Path.Combine(@"W:\", "VelnoRel.com", ".models");

        // Walks up from the app's own folder and yields only the nearest ancestor that has a
        // .models folder.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string b = Path.Combine(d.FullName, ".models");
            if (DirSafe(b)) { yield return b; break; }
        }
    }

    // ==================================================================
    //  Drafts — personas made and kept in the desktop app
    // ==================================================================

    public sealed class Draft
    {
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("brief")] public string Brief { get; set; } = "";
        [JsonPropertyName("created")] public string Created { get; set; } = "";

        /// <summary>File names of the reference images in the persona's references folder.</summary>
        [JsonPropertyName("references")] public List<string> References { get; set; } = new();
    }

    public static string DraftRoot()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "VelnoRel", "ImageStudio", "personas");
        // The folder is created on every call, so callers can list it straight away.
        Directory.CreateDirectory(root);
        return root;
    }

    public static string ReferenceDir(string slug)
    {
        string dir = Path.Combine(DraftRoot(), Slugify(slug), "references");
        // SaveDraft relies on this creation before it copies images into the folder.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string DraftFile(string slug)
        => Path.Combine(DraftRoot(), Slugify(slug), "persona.json");

    public static List<Draft> LoadDrafts()
    {
        var list = new List<Draft>();
        try
        {
            foreach (var dir in Directory.GetDirectories(DraftRoot()))
            {
                string f = Path.Combine(dir, "persona.json");
                if (!File.Exists(f)) continue;
                try
                {
                    var d = JsonSerializer.Deserialize<Draft>(File.ReadAllText(f), Json);
                    // Drafts with a missing or empty slug are skipped, as are files that fail to
                    // parse.
                    if (d == null || d.Slug.Length == 0) continue;
                    // References are always re-listed from the folder, so the list stored in the
                    // JSON is replaced on load.
                    d.References = SafeFiles(Path.Combine(dir, "references"));
                    list.Add(d);
                }
                catch { }
            }
        }
        catch { }

        // Created uses the round-trip UTC format, so an ordinal comparison of b against a puts the
        // newest drafts first.
        list.Sort((a, b) => string.Compare(b.Created, a.Created, StringComparison.Ordinal));
        return list;
    }

    private static List<string> SafeFiles(string dir)
    {
        try
        {
            // Only image files are kept, and the names are sorted case-insensitively; a missing
            // folder gives an empty list.
            return Directory.GetFiles(dir).Where(IsImage).Select(Path.GetFileName).Where(n => n != null)
                            .Select(n => n!).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return new List<string>(); }
    }

    private static bool IsImage(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp";
    }

    /// <param name="newReferenceFiles">Full paths of reference images the user just picked.</param>
    /// <returns>The saved persona's slug.</returns>
    public static string SaveDraft(string name, string brief, IEnumerable<string> newReferenceFiles)
    {
        string slug = Slugify(name);
        if (slug.Length == 0) throw new ArgumentException("A persona needs a name.");

        // A name that slugifies the same as an existing draft updates that draft and keeps its
        // Created stamp, so its place in the order does not change.
        var existing = LoadDrafts().FirstOrDefault(d => d.Slug == slug);
        var draft = existing ?? new Draft { Slug = slug, Created = DateTime.UtcNow.ToString("o") };
        draft.Name = name.Trim();
        draft.Brief = brief ?? "";

        // Copy any new reference images into the persona's own folder.
        string refs = ReferenceDir(slug);
        foreach (var src in newReferenceFiles)
        {
            try
            {
                if (!IsImage(src)) continue;
                var dest = Path.Combine(refs, Path.GetFileName(src));
                int n = 1;
                // A clash with a file of a different length picks a new name; n is incremented
                // first, so "face.png" becomes "face-2.png", then "face-3.png". When the lengths
                // match, the loop stops and the copy overwrites that file.
                while (File.Exists(dest) && !SameFile(src, dest))
                    dest = Path.Combine(refs, $"{Path.GetFileNameWithoutExtension(src)}-{++n}{Path.GetExtension(src)}");
                File.Copy(src, dest, overwrite: true);
            }
            catch { }
        }

        // The list is rebuilt from disk, so it includes earlier images as well as new ones.
        draft.References = SafeFiles(refs);

        string file = DraftFile(slug);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(draft, Json));
        return slug;
    }

    private static bool SameFile(string a, string b)
    {
        // The check compares only file sizes, and any error counts as different.
        try { return new FileInfo(a).Length == new FileInfo(b).Length; }
        catch { return false; }
    }

    /// <summary>
    /// Lower-case, hyphen-separated, filesystem-safe, at most 60 characters.
    /// </summary>
    public static string Slugify(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Every character that is not a letter or digit becomes a hyphen: "  Ana  Maria!" becomes
        // "ana--maria-", then collapses to "ana-maria-" and is trimmed to "ana-maria".
        string s = new string(raw.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (s.Contains("--")) s = s.Replace("--", "-");
        s = s.Trim('-');
        return s.Length > 60 ? s[..60] : s;
    }
}
