/*
 * Lets the app call the image studio's web API from inside a WebView2 page and read typed answers.
 * FetchScript and PostScript build self-invoking JavaScript that runs fetch with a bearer token
 * read from the page's localStorage, then posts the result back as web messages. CallAsync runs
 * such a script under a fresh id and feeds only that id's messages into a Reply until its header
 * and all chunks are in. Parse turns a reply body into one of the wire types, or null.
 * DrivePathFor maps an album to a .webp path under a fixed drive folder, and DraftRoot makes sure
 * a per-user drafts folder exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace NorneVel
{
    /// <summary>
    /// The Image Studio's bridge: scripts injected into the studio page that
    /// call its API with the signed-in user's token, local Drive and draft
    /// paths, and the wire types the API returns.
    /// </summary>
    internal static class ImageStudio
    {
        /// <summary>
        /// Shared by every Parse call; case-insensitive so keys bind regardless of casing.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Callers must check for null, which comes back for blank input, the JSON literal null, or
        /// any deserialization exception.
        /// </summary>
        public static T Parse<T>(string json) where T : class =>
            string.IsNullOrWhiteSpace(json) ? null : TryParse<T>(json);

        private static T TryParse<T>(string json) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(json, Json); }
            catch { return null; }
        }

        // --- What gets injected ---------------------------------------------
        //
        // Each script evaluates to 'sent'. The reply is posted back once: a
        // header with ok/status/error and a chunk count, then the body as
        // indexed chunks the app reassembles.

        /// <summary>Declares the message sender, the one-shot reply poster and
        /// the saved access token shared by the read and write scripts.</summary>
        private static string Preamble(string id)
        {
            // Serializing the id yields a quoted, escaped JavaScript string literal that can be
            // spliced in as is; FetchScript and PostScript quote the path and body the same way,
            // so the POST sends bodyJson's text unchanged.
            var jid = JsonSerializer.Serialize(id);
            // Every message is tagged with studio set to the id. __sent lets only the first
            // outcome, from then or catch, be posted. The body is cut into 262144-character
            // pieces: a 600000-character body gives ceil(600000/262144) = 3 chunks, the last
            // holding 75712 characters. An empty body gives 0 chunks, so the header alone
            // completes the Reply. If the header fails to post, no chunks follow. Token lookup
            // errors are swallowed and leave __t null, so the request goes out without an
            // authorization header.
            return "  var __id = " + jid + ";"
                + "  var __sent = false;"
                + "  var __send = function (o) { o.studio = __id;"
                + "    try { window.chrome.webview.postMessage(JSON.stringify(o)); return true; } catch (e) { return false; } };"
                + "  var __post = function (o) { if (__sent) return; __sent = true;"
                + "    var b = typeof o.body === 'string' ? o.body : '';"
                + "    var SIZE = 262144;"
                + "    var n = b.length === 0 ? 0 : Math.ceil(b.length / SIZE);"
                + "    if (!__send({ ok: !!o.ok, status: o.status || 0, error: o.error || null, chunks: n })) return;"
                + "    for (var i = 0; i < n; i++) __send({ chunk: i, data: b.substr(i * SIZE, SIZE) }); };"
                + "  __send({ started: true });"
                + "  var __t = null;"
                + "  try { var __raw = localStorage.getItem('jubileeInspireAuth');"
                + "    if (__raw) { var __o = JSON.parse(__raw);"
                + "      if (__o && typeof __o.accessToken === 'string') __t = __o.accessToken; } } catch (e) {}";
        }

        /// <summary>A GET, authenticated with the saved session token when
        /// there is one.</summary>
        public static string FetchScript(string path, string id) =>
            "(function(){"
            + Preamble(id)
            + "  try {"
            + "    fetch(" + JsonSerializer.Serialize(path) + ", { cache: 'no-store',"
            + "      headers: __t ? { authorization: 'Bearer ' + __t } : {} })"
            + "    .then(function(r){ return r.text().then(function(b){ __post({ ok: r.ok, status: r.status, body: b }); }); })"
            + "    .catch(function(e){ __post({ ok: false, status: 0, error: String(e) }); });"
            + "  } catch (e) { __post({ ok: false, status: 0, error: String(e) }); }"
            + "  return 'sent';"
            + "})()";

        /// <summary>A JSON POST, authenticated with the saved session token when
        /// there is one.</summary>
        public static string PostScript(string path, string bodyJson, string id) =>
            "(function(){"
            + Preamble(id)
            + "  try {"
            + "    var h = { 'content-type': 'application/json' };"
            + "    if (__t) h.authorization = 'Bearer ' + __t;"
            + "    fetch(" + JsonSerializer.Serialize(path) + ", { method: 'POST', cache: 'no-store',"
            + "      headers: h, body: " + JsonSerializer.Serialize(bodyJson) + " })"
            + "    .then(function(r){ return r.text().then(function(b){ __post({ ok: r.ok, status: r.status, body: b }); }); })"
            + "    .catch(function(e){ __post({ ok: false, status: 0, error: String(e) }); });"
            + "  } catch (e) { __post({ ok: false, status: 0, error: String(e) }); }"
            + "  return 'sent';"
            + "})()";

        /// <summary>
        /// One call's reply, put back together from the messages its script posts: 'started',
        /// then the header {ok, status, error, chunks}, then that many {chunk, data}. Done
        /// completes once the header and every chunk are in.
        /// </summary>
        public sealed class Reply
        {
            /// <summary>
            /// Keyed by index so chunks may arrive in any order; a repeated index overwrites the
            /// earlier data.
            /// </summary>
            private readonly Dictionary<int, string> _chunks = new Dictionary<int, string>();
            /// <summary>
            /// Continuations run asynchronously, so the awaiting CallAsync does not resume inline
            /// inside the message handler that calls TrySetResult.
            /// </summary>
            private readonly TaskCompletionSource _done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Until the header arrives, the reply can't be complete even if chunks are already in,
            /// because the expected count is unknown.
            /// </summary>
            private bool _header;

            public bool Ok { get; private set; }
            public int Status { get; private set; }
            public string? Error { get; private set; }
            public int Chunks { get; private set; }
            public Task Done => _done.Task;

            /// <summary>The chunks joined in index order; "" for none.</summary>
            public string Body => string.Concat(Enumerable.Range(0, Chunks).Select(i => _chunks.TryGetValue(i, out var c) ? c : ""));

            /// <summary>Takes one posted message and returns whether the reply is complete.</summary>
            public bool Add(JsonElement message)
            {
                // The chunk key is checked first, so a message carrying both chunk and chunks is
                // stored as data.
                if (message.TryGetProperty("chunk", out var index))
                {
                    // Missing or null data stores "" for that index, so the index still counts
                    // toward completeness.
                    _chunks[index.GetInt32()] = message.TryGetProperty("data", out var d) ? d.GetString() ?? "" : "";
                }
                else if (message.TryGetProperty("chunks", out var n))
                {
                    _header = true;
                    // GetInt32 throws on a non-numeric count; within CallAsync that exception is
                    // caught by the handler and the message is dropped.
                    Chunks = n.GetInt32();
                    // Only a JSON true counts as success; any other value or a missing key gives
                    // false.
                    Ok = message.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
                    Status = message.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetInt32() : 0;
                    Error = message.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                }
                // 'started' only says the script ran; it carries nothing to keep.
                var complete = _header && Enumerable.Range(0, Chunks).All(_chunks.ContainsKey);
                // With chunks = 3 and indices 0, 1 and 2 stored, the reply is complete.
                // TrySetResult lets later duplicate messages arrive without throwing.
                if (complete) _done.TrySetResult();
                return complete;
            }
        }

        /// <summary>
        /// Runs one script, built by <paramref name="script"/> around a fresh id, and waits for its
        /// reply. Only string messages whose studio is that id are fed into the Reply, and the
        /// listener goes once the reply is whole or the script could not be run.
        /// </summary>
        public static async Task<Reply> CallAsync(CoreWebView2 core, Func<string, string> script)
        {
            // The "N" format gives 32 hex digits with no hyphens; a fresh id per call keeps
            // concurrent calls on the same core from reading each other's messages.
            var id = Guid.NewGuid().ToString("N");
            var reply = new Reply();
            void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                try
                {
                    // Non-string messages make TryGetWebMessageAsString throw, non-JSON text makes
                    // Parse throw, and a non-string studio makes GetString throw; all are caught
                    // below.
                    using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                    if (doc.RootElement.TryGetProperty("studio", out var s) && s.GetString() == id) reply.Add(doc.RootElement);
                }
                catch { /* the main window's own messages and non-strings are not for this call */ }
            }
            // Subscribing before the script runs ensures no early message is missed.
            core.WebMessageReceived += OnMessage;
            // The finally block unsubscribes whether the script fails to run or the reply
            // completes.
            try
            {
                // ExecuteScriptAsync finishes once the script's synchronous part returns 'sent';
                // the fetch result arrives later through messages.
                await core.ExecuteScriptAsync(script(id));
                // Resumes only after Add has seen the header and every chunk.
                await reply.Done;
            }
            finally { core.WebMessageReceived -= OnMessage; }
            return reply;
        }

        // --- Drive -----------------------------------------------------------

        public static string JubileeDriveRoot()
        {
            try
            {
                // A fixed folder on the J: drive; null means the drive folder is not present.
                var root = Path.Combine("J:\\", "velnorel.com");
                return Directory.Exists(root) ? root : null;
            }
            catch
            {
                // Any exception while probing the drive is reported as the folder being absent.
                return null;
            }
        }

        /// <summary>
        /// Returns null when the drive folder is absent or either segment cleans to empty. For
        /// example, ArtistSlug " a/b " becomes "ab" and Code "X 1" becomes "X1", giving
        /// root\heroes\ab\X1.webp.
        /// </summary>
        public static string DrivePathFor(Album album)
        {
            var drive = JubileeDriveRoot();
            if (drive is null) return null;
            var artist = SafeSegment(album.ArtistSlug);
            var code = SafeSegment(album.Code);
            return artist.Length == 0 || code.Length == 0
                ? null
                : Path.Combine(drive, "heroes", artist, code + ".webp");
        }

        private static string SafeSegment(string raw)
        {
            // Null or whitespace-only input becomes "".
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Keeps only letters, digits, '-' and '_', so separators, dots and spaces never reach
            // the built path; Unicode letters pass IsLetterOrDigit too.
            var chars = new string(raw.Trim().Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            // Segments are capped at 120 characters.
            return chars.Length > 120 ? chars.Substring(0, 120) : chars;
        }

        // --- Drafts ------------------------------------------------------------

        public static string DraftRoot()
        {
            // The folder sits under the current user's local application data.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelnoRel", "ImageStudio", "drafts");
            // CreateDirectory also creates missing parents and does nothing when the folder
            // exists, so callers always get an existing folder; IO errors are not caught here.
            Directory.CreateDirectory(root);
            return root;
        }

        // --- Wire types ------------------------------------------------------

        public sealed class Album
        {
            [JsonPropertyName("code")] public string Code { get; set; } = "";
            [JsonPropertyName("title")] public string Title { get; set; } = "";
            [JsonPropertyName("artistName")] public string ArtistName { get; set; } = "";
            [JsonPropertyName("artistSlug")] public string ArtistSlug { get; set; } = "";
            [JsonPropertyName("hasCover")] public bool HasCover { get; set; }
            [JsonPropertyName("cover")] public string Cover { get; set; } = "";
            [JsonPropertyName("hasHero")] public bool HasHero { get; set; }
            /// <summary>
            /// With no initializer, Hero stays null when absent, whereas Cover defaults to "".
            /// </summary>
            [JsonPropertyName("hero")] public string Hero { get; set; }
        }

        public sealed class Totals
        {
            [JsonPropertyName("albums")] public int Albums { get; set; }
            [JsonPropertyName("withHero")] public int WithHero { get; set; }
            [JsonPropertyName("needingHero")] public int NeedingHero { get; set; }
            [JsonPropertyName("needingHeroWithCover")] public int NeedingHeroWithCover { get; set; }
        }

        /// <summary>
        /// Collections default to empty, so a response missing a key still iterates safely, though
        /// an explicit null overrides that.
        /// </summary>
        public sealed class HeroStatus
        {
            [JsonPropertyName("personaFolders")] public List<string> PersonaFolders { get; set; } = new List<string>();
            [JsonPropertyName("totals")] public Totals Totals { get; set; } = new Totals();
            [JsonPropertyName("albums")] public List<Album> Albums { get; set; } = new List<Album>();
        }

        public sealed class PromptInfo
        {
            [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";
            [JsonPropertyName("source")] public string Source { get; set; } = "";
            [JsonPropertyName("status")] public string Status { get; set; } = "";
        }

        public sealed class PromptAnswer
        {
            /// <summary>
            /// Keyed by the strings the API returns; the keys are not interpreted here.
            /// </summary>
            [JsonPropertyName("prompts")] public Dictionary<string, PromptInfo> Prompts { get; set; }
                = new Dictionary<string, PromptInfo>();
            [JsonPropertyName("backendReady")] public bool BackendReady { get; set; }
            /// <summary>
            /// Stays null when the key is absent.
            /// </summary>
            [JsonPropertyName("reason")] public string Reason { get; set; }
            [JsonPropertyName("queued")] public List<string> Queued { get; set; } = new List<string>();
            [JsonPropertyName("missing")] public List<string> Missing { get; set; } = new List<string>();
        }

        public sealed class Job
        {
            [JsonPropertyName("id")] public string Id { get; set; } = "";
            /// <summary>
            /// PersonaSlug and ReferenceUrl have no initializer and stay null when absent.
            /// </summary>
            [JsonPropertyName("personaSlug")] public string PersonaSlug { get; set; }
            [JsonPropertyName("albumCode")] public string AlbumCode { get; set; } = "";
            [JsonPropertyName("imageType")] public string ImageType { get; set; } = "hero";
            [JsonPropertyName("aspectRatio")] public string AspectRatio { get; set; } = "";
            [JsonPropertyName("referenceUrl")] public string ReferenceUrl { get; set; }
            [JsonPropertyName("referenceIsLocalFile")] public bool ReferenceIsLocalFile { get; set; }
            [JsonPropertyName("strategy")] public string Strategy { get; set; } = "";
            [JsonPropertyName("promptBasis")] public string PromptBasis { get; set; } = "";
            [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";
            [JsonPropertyName("priority")] public int Priority { get; set; }
            [JsonPropertyName("title")] public string Title { get; set; } = "";
            [JsonPropertyName("artistName")] public string ArtistName { get; set; } = "";
            [JsonPropertyName("artistSlug")] public string ArtistSlug { get; set; } = "";
            [JsonPropertyName("status")] public string Status { get; set; } = "todo";
            [JsonPropertyName("attempts")] public int Attempts { get; set; }
            [JsonPropertyName("resultPath")] public string ResultPath { get; set; } = "";
        }

        public sealed class ImageTypeInfo
        {
            [JsonPropertyName("label")] public string Label { get; set; } = "";
            [JsonPropertyName("aspectRatio")] public string AspectRatio { get; set; } = "";
            [JsonPropertyName("nominalWidth")] public int NominalWidth { get; set; }
            [JsonPropertyName("nominalHeight")] public int NominalHeight { get; set; }
            [JsonPropertyName("destination")] public string Destination { get; set; } = "";
        }

        public sealed class JobAnswer
        {
            [JsonPropertyName("backendReady")] public bool BackendReady { get; set; }
            [JsonPropertyName("jobs")] public List<Job> Jobs { get; set; } = new List<Job>();
            /// <summary>
            /// Left as the raw string the API sent; no date parsing happens here.
            /// </summary>
            [JsonPropertyName("generated")] public string Generated { get; set; }
            [JsonPropertyName("counts")] public Dictionary<string, int> Counts { get; set; }
                = new Dictionary<string, int>();
            [JsonPropertyName("source")] public string Source { get; set; } = "";
            /// <summary>
            /// Keyed by image type string; Job.ImageType values are matched against these keys only
            /// by code outside this class.
            /// </summary>
            [JsonPropertyName("imageTypes")] public Dictionary<string, ImageTypeInfo> ImageTypes { get; set; }
                = new Dictionary<string, ImageTypeInfo>();
        }
    }
}
