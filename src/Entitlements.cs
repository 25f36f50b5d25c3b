/*
 * Binds the signed-in user's entitlement answer from JSON: an authenticated flag, user details,
 * tier, module list and badge counts. Parse turns raw text into an instance and never throws or
 * returns null. Blank, null-literal or malformed input yields a default instance: standard tier,
 * no modules, zero counts.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVel
{
    public sealed class Entitlements
    {
        /// <summary>
        /// One case-insensitive options instance is shared by every Parse call, so keys bind even
        /// when their casing differs from the JsonPropertyName values.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        [JsonPropertyName("authenticated")]
        public bool Authenticated { get; set; }

        [JsonPropertyName("user")]
        public UserInfo User { get; set; }

        /// <summary>
        /// These initializers survive only when the key is absent; an explicit JSON null still sets
        /// a string property to null.
        /// </summary>
        [JsonPropertyName("tier")]
        public string Tier { get; set; } = "standard";

        [JsonPropertyName("tierLabel")]
        public string TierLabel { get; set; } = "Standard User";

        [JsonPropertyName("privileged")]
        public bool Privileged { get; set; }

        [JsonPropertyName("environment")]
        public string Environment { get; set; } = "";

        [JsonPropertyName("modules")]
        public List<ModuleInfo> Modules { get; set; } = new List<ModuleInfo>();

        [JsonPropertyName("activationSource")]
        public string ActivationSource { get; set; } = "tier";

        [JsonPropertyName("counts")]
        public BadgeCounts Counts { get; set; } = new BadgeCounts();

        public sealed class UserInfo
        {
            [JsonPropertyName("id")]
            public string Id { get; set; } = "";

            [JsonPropertyName("email")]
            public string Email { get; set; } = "";

            [JsonPropertyName("displayName")]
            public string DisplayName { get; set; } = "";
        }

        public sealed class ModuleInfo
        {
            [JsonPropertyName("id")]
            public string Id { get; set; } = "";

            [JsonPropertyName("label")]
            public string Label { get; set; } = "";

            [JsonPropertyName("href")]
            public string Href { get; set; }

            /// <summary>
            /// A module whose JSON omits "enabled" counts as enabled, while Ready defaults to
            /// false.
            /// </summary>
            [JsonPropertyName("enabled")]
            public bool Enabled { get; set; } = true;

            [JsonPropertyName("ready")]
            public bool Ready { get; set; }

            [JsonPropertyName("spec")]
            public string Spec { get; set; } = "";

            [JsonPropertyName("phase")]
            public int Phase { get; set; }

            [JsonPropertyName("blurb")]
            public string Blurb { get; set; } = "";

            /// <summary>
            /// True only when all three hold: Ready true, Enabled true and an Href of "   " still
            /// gives false. JsonIgnore keeps this computed value out of serialization.
            /// </summary>
            [JsonIgnore]
            public bool Openable =>
                Ready && Enabled && !string.IsNullOrWhiteSpace(Href);
        }

        public sealed class BadgeCounts
        {
            [JsonPropertyName("queue")]
            public int Queue { get; set; }

            [JsonPropertyName("rework")]
            public int Rework { get; set; }

            [JsonPropertyName("notifications")]
            public int Notifications { get; set; }
        }

        /// <summary>
        /// Blank input short-circuits before the serializer is called.
        /// </summary>
        public static Entitlements Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Entitlements();
            }

            try
            {
                // Deserialize returns null for the literal "null", hence the fallback.
                return JsonSerializer.Deserialize<Entitlements>(json, Options) ?? new Entitlements();
            }
            catch
            {
                // Any failure, such as bad syntax or a type mismatch, becomes the default instance
                // instead of propagating.
                return new Entitlements();
            }
        }
    }
}
