using System.Collections.Generic;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// A replay embeds the full rules blob and both data hashes, so it survives data rebalances.
    /// </summary>
    public sealed class Replay
    {
        public const int CurrentHashFormat = 2;

        public int FormatVersion { get; set; } = 1;
        public int HashFormat { get; set; } = 1;
        public string EngineVersion { get; set; }
        public RulesConfig Rules { get; set; }
        public string CardDataHash { get; set; }
        public string LayoutHash { get; set; }
        public string Seed { get; set; }
        public List<string> Deck1 { get; set; } = new List<string>();
        public List<string> Deck2 { get; set; } = new List<string>();
        /// <summary>Recorded commands in order, each with its player and state hash.</summary>
        public List<ReplayStep> Steps { get; set; } = new List<ReplayStep>();

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented,
            new StringEnumConverter());

        /// <exception cref="JsonException">Malformed JSON; unknown enum strings also throw.</exception>
        public static Replay FromJson(string json) => JsonConvert.DeserializeObject<Replay>(json, new StringEnumConverter());

        internal Replay Clone() => FromJson(ToJson());
    }

    public sealed class ReplayStep
    {
        public int Player { get; set; }
        public JObject Command { get; set; }
        public string Hash { get; set; }
    }
}
