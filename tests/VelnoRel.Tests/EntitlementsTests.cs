/*
 * Checks Entitlements.Parse on a full privileged reply, and on blank, null, malformed and wrongly
 * typed text, which all come back unauthenticated, standard tier and with no modules.
 */
using NorneVel;
using Xunit;

namespace VelnoRel.Tests;

public class EntitlementsTests
{
    [Fact]
    public void Parse_reads_a_full_privileged_reply()
    {
        // The reply mixes camelCase keys with a PascalCase TierLabel, and both are expected to be
        // read.
        var e = Entitlements.Parse("""
            { "authenticated": true, "privileged": true, "tier": "staff", "TierLabel": "Staff",
              "environment": "Production",
              "user": { "id": "u1", "email": "a@b.example", "displayName": "Ann" },
              "modules": [
                { "id": "q", "label": "Queue", "href": "/backoffice/queue", "ready": true },
                { "id": "r", "label": "Roadmap", "href": "/x", "ready": false },
                { "id": "d", "label": "Off", "href": "/y", "ready": true, "enabled": false },
                { "id": "b", "label": "Blank", "href": "  ", "ready": true } ],
              "counts": { "queue": 4, "rework": 2, "notifications": 7 } }
            """);

        Assert.True(e.Authenticated && e.Privileged);
        Assert.Equal(("staff", "Staff", "Production"), (e.Tier, e.TierLabel, e.Environment));
        Assert.Equal("Ann", e.User.DisplayName);
        // Counts map by name: queue 4, rework 2, notifications 7.
        Assert.Equal((4, 2, 7), (e.Counts.Queue, e.Counts.Rework, e.Counts.Notifications));
        // Only a ready, enabled module with a non-blank link can be opened.
        Assert.Equal(new[] { true, false, false, false }, e.Modules.Select(m => m.Openable));
    }

    /// <summary>
    /// A single wrongly typed field, privileged given as a string, throws out the whole reply and
    /// not only that field.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("null")]
    [InlineData("{ not json")]
    [InlineData("{\"privileged\": \"yes\"}")]
    public void Parse_falls_back_to_unprivileged_defaults(string json)
    {
        var e = Entitlements.Parse(json);
        Assert.False(e.Authenticated || e.Privileged);
        Assert.Equal("standard", e.Tier);
        Assert.Empty(e.Modules);
    }
}
