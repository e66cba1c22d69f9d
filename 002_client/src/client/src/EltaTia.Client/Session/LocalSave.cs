using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EltaTia.Core.Determinism;
using EltaTia.Net.Protocol;
using EltaTia.Server;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     The autosave of the local server: the server's own match record — seats, settings, versions, snapshot and
    ///     journal — plus the seats' reconnect tokens, which the record stores only as a hash. A save game of the older kind
    ///     still loads: it is folded into a fresh record with new tokens.
    /// </summary>
    public sealed class LocalSave
    {
        public const string Format = "eltatia-local-2";

        public MatchRecord Record { get; }

        /// <summary>The seats' reconnect tokens, two and in seat order.</summary>
        public IReadOnlyList<string> Tokens { get; }

        public LocalSave(MatchRecord record, IReadOnlyList<string> tokens)
        {
            Record = record;
            Tokens = tokens;
        }

        public string ToJson() => new JObject
        {
            ["format"] = Format,
            ["record"] = JObject.Parse(Record.ToJson()),
            ["tokens"] = new JArray(Tokens.Select(t => (object)t).ToArray())
        }.ToString(Newtonsoft.Json.Formatting.None);

        /// <exception cref="SaveGameException">The text is not a readable save.</exception>
        public static LocalSave FromJson(string json, int dataVersion)
        {
            if (json == null) throw new SaveGameException("there is no saved game.");
            JObject doc;
            try { doc = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException e) { throw new SaveGameException("the save game is not valid JSON.", e); }
            if ((string)doc["format"] == Format)
                try
                {
                    var record = MatchRecord.FromJson(doc["record"].ToString(Newtonsoft.Json.Formatting.None));
                    var tokens = ((JArray)doc["tokens"]).Select(t => (string)t).ToList();
                    if (tokens.Count != 2) throw new SaveGameException("field 'tokens' must hold two entries.");
                    return new LocalSave(record, tokens);
                }
                catch (Exception e) when (e is not SaveGameException)
                {
                    throw new SaveGameException("the save game is broken: " + e.Message, e);
                }
            // An older save game: fold the match into a fresh record that hands new tokens back.
            var old = SaveGame.FromJson(json);
            var tok = new string[2];
            var seats = new SeatRecord[2];
            for (var i = 0; i < 2; i++)
            {
                var cpu = old.Computer != null && old.Computer.Seat.Index == i;
                if (!cpu) tok[i] = Guid.NewGuid().ToString("N");
                seats[i] = new SeatRecord
                {
                    Name = old.Names[i],
                    DeckId = i < old.DeckIds.Count ? old.DeckIds[i] : "",
                    Computer = cpu ? old.Computer.Level.ToString() : null,
                    TokenHash = cpu ? null : HashToken(tok[i])
                };
            }
            var r = new MatchRecord
            {
                Code = "LOCAL1", Settings = new MatchSettings(), DataVersion = dataVersion,
                EngineVersion = old.Replay.EngineVersion ?? "0.2.0", Seats = seats,
                Replay = old.Replay, StartedAt = DateTime.UtcNow
            };
            return new LocalSave(r, tok);
        }

        /// <summary>The token as the server's record stores it.</summary>
        internal static string HashToken(string token)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(token)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>The match-autosave store of the local server — the menu's own autosave file.</summary>
    internal sealed class LocalSaveStore : IMatchStore
    {
        private readonly IAutosaveStore _autosave;
        private readonly LocalSave _resume;

        /// <summary>The seats' reconnect tokens, two and in seat order.</summary>
        public string[] Tokens = new string[2];

        public LocalSaveStore(IAutosaveStore autosave, LocalSave resume)
        {
            _autosave = autosave;
            _resume = resume;
            if (resume != null) Tokens = resume.Tokens.ToArray();
        }

        public void Save(MatchRecord record) => _autosave.Save(new LocalSave(record, Tokens).ToJson());

        public void Finish(MatchRecord record, string outcome) => _autosave.Delete();

        public IReadOnlyList<MatchRecord> LoadRunning(Action<string> problem) =>
            _resume == null ? Array.Empty<MatchRecord>() : new[] { _resume.Record };
    }
}
