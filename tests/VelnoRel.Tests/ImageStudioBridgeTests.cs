/*
 * Runs the scripts ImageStudio builds under node with bridge-harness.js from the test output
 * folder, then checks what they fetched and what they posted back. Run sends the script and the
 * page options to the harness as one JSON object on stdin and parses the one JSON document it
 * prints. Reassemble feeds the posted messages into ImageStudio.Reply and asserts that each one
 * carries the call's id.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorneVel;
using Xunit;

namespace VelnoRel.Tests;

/// <summary>
/// The studio's injected scripts, run under node with a stand-in page, and their messages fed
/// into the reassembly the window uses.
/// </summary>
public class ImageStudioBridgeTests
{
    /// <summary>
    /// token, body and fail set the harness page's bearer token, the fetch's answer text and an
    /// error to fail with; sync makes that failure throw at once.
    /// </summary>
    private static JsonElement Run(string script, string? token = null, string body = "", string? fail = null, bool sync = false)
    {
        var node = new ProcessStartInfo("node", Path.Combine(AppContext.BaseDirectory, "bridge-harness.js"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var p = Process.Start(node)!;
        p.StandardInput.Write(JsonSerializer.Serialize(new { script, token, body, fail, sync }));
        // Closing stdin ends the input, so the harness can read all of it before it answers.
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Clone gives an element that no longer depends on the parsed document.
        return JsonDocument.Parse(output).RootElement.Clone();
    }

    private static ImageStudio.Reply Reassemble(JsonElement run, string id)
    {
        var reply = new ImageStudio.Reply();
        foreach (var m in run.GetProperty("posted").EnumerateArray())
        {
            Assert.Equal(id, m.GetProperty("studio").GetString());
            reply.Add(m);
        }
        return reply;
    }

    [Fact]
    public void FetchScript_sends_the_token_and_a_long_body_comes_back_whole_in_three_chunks()
    {
        // 600000 characters cycling a to z, long enough to be posted in three chunks.
        var body = string.Concat(Enumerable.Range(0, 600000).Select(i => (char)('a' + i % 26)));
        var run = Run(ImageStudio.FetchScript("/backoffice/image-studio/jobs", "c1"), token: "tok", body: body);

        Assert.Equal("sent", run.GetProperty("result").GetString());
        var fetch = run.GetProperty("fetches")[0];
        Assert.Equal("/backoffice/image-studio/jobs", fetch.GetProperty("url").GetString());
        Assert.Equal("Bearer tok", fetch.GetProperty("init").GetProperty("headers").GetProperty("authorization").GetString());

        var posted = run.GetProperty("posted").EnumerateArray().ToList();
        Assert.Equal(5, posted.Count); // started, header, three chunks
        // Chunks out of order and 'started' complete nothing; the header then does, and the
        // body is joined by index.
        var reply = new ImageStudio.Reply();
        // The three chunks in reverse order and then 'started' each return false from Add, since
        // nothing is complete yet.
        Assert.All(posted.Skip(2).Reverse().Append(posted[0]), m => Assert.False(reply.Add(m)));
        // The header completes the reply even though it arrives last.
        Assert.True(reply.Add(posted[1]) && reply.Done.IsCompleted);
        Assert.Equal((true, 200, 3), (reply.Ok, reply.Status, reply.Chunks));
        Assert.Equal(body, reply.Body);
    }

    [Fact]
    public void PostScript_without_a_token_sends_no_authorization_and_an_empty_body_completes()
    {
        var json = """{"codes":["A1","B2"]}""";
        var run = Run(ImageStudio.PostScript("/backoffice/image-studio/prompts", json, "c2"));

        var init = run.GetProperty("fetches")[0].GetProperty("init");
        Assert.Equal("POST", init.GetProperty("method").GetString());
        Assert.Equal(json, init.GetProperty("body").GetString());
        Assert.False(init.GetProperty("headers").TryGetProperty("authorization", out _));

        var reply = Reassemble(run, "c2");
        Assert.True(reply.Done.IsCompleted);
        // An empty body means zero chunks, so the header alone completes the reply.
        Assert.Equal((true, 0, ""), (reply.Ok, reply.Chunks, reply.Body));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_fetch_that_fails_replies_not_ok_with_status_zero_and_its_error(bool throwsAtOnce)
    {
        // sync false and true cover a failure raised later and one thrown at once; both must give
        // the same reply.
        var reply = Reassemble(Run(ImageStudio.FetchScript("/x", "c4"), token: "tok", fail: "offline", sync: throwsAtOnce), "c4");

        Assert.True(reply.Done.IsCompleted);
        // The error text is "Error: " followed by the failure message.
        Assert.Equal((false, 0, "Error: offline"), (reply.Ok, reply.Status, reply.Error));
    }

    [Fact]
    public void Parse_reads_a_real_reply_and_gives_null_for_blank_or_malformed_text()
    {
        var answer = ImageStudio.Parse<ImageStudio.JobAnswer>("""
            { "backendReady": true, "source": "queue.json", "counts": { "todo": 2 },
              "jobs": [ { "id": "j1", "albumCode": "A1", "imageType": "hero", "attempts": 1 } ],
              "imageTypes": { "hero": { "label": "Hero banner" } } }
            """);
        Assert.NotNull(answer);
        Assert.Equal(("queue.json", 2, "A1", "Hero banner"),
            (answer.Source, answer.Counts["todo"], answer.Jobs[0].AlbumCode, answer.ImageTypes["hero"].Label));
        Assert.Equal("todo", answer.Jobs[0].Status);

        Assert.Null(ImageStudio.Parse<ImageStudio.JobAnswer>(" "));
        // jobs given as a number instead of an array gives null rather than an exception.
        Assert.Null(ImageStudio.Parse<ImageStudio.JobAnswer>("{ \"jobs\": 5 }"));
    }
}
