using System;
using System.Collections.Generic;
using EltaTia.Bot;
using EltaTia.Core;
using EltaTia.Core.Determinism;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     A saved match. Loading it plays the game back up to its last state: the game is deterministic and only ever
    ///     advances through commands, so the replay and the game it yields are the same.
    /// </summary>
    public sealed class SaveGame
    {
        public const int CurrentVersion = 1;

        public IReadOnlyList<string> Names { get; }
        public IReadOnlyList<string> DeckIds { get; }
        public Replay Replay { get; }

        /// <summary>The computer seat and its strength, or nothing for a game of two people.</summary>
        public ComputerOpponent Computer { get; }

        public SaveGame(IReadOnlyList<string> names, IReadOnlyList<string> deckIds, Replay replay,
            ComputerOpponent computer = null)
        {
            Names = names;
            DeckIds = deckIds;
            Replay = replay;
            Computer = computer;
        }

        public string ToJson()
        {
            var doc = new JObject
            {
                ["version"] = CurrentVersion,
                ["names"] = new JArray(Names),
                ["decks"] = new JArray(DeckIds),
                ["replay"] = Replay.ToJson()
            };
            if (Computer != null)
                doc["computer"] = new JObject { ["seat"] = Computer.Seat.Index, ["level"] = Computer.Level.ToString() };
            return doc.ToString(Formatting.None);
        }

        /// <exception cref="SaveGameException">The text is not a readable save.</exception>
        public static SaveGame FromJson(string json)
        {
            try
            {
                var doc = JObject.Parse(json);
                if ((int?)doc["version"] != CurrentVersion)
                    throw new SaveGameException("unsupported save game version.");
                var names = (doc["names"] as JArray)?.ToObject<List<string>>();
                // A save without decks gets empty deck ids.
                var decks = (doc["decks"] as JArray)?.ToObject<List<string>>() ?? new List<string> { "", "" };
                var replayText = (string)doc["replay"];
                if (names == null || names.Count != 2)
                    throw new SaveGameException("field 'names' must hold two names.");
                if (replayText == null) throw new SaveGameException("field 'replay' is missing.");
                return new SaveGame(names, decks, Replay.FromJson(replayText), ReadComputer(doc["computer"]));
            }
            catch (JsonException e)
            {
                throw new SaveGameException("the save game is not valid JSON.", e);
            }
        }

        private static ComputerOpponent ReadComputer(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (!(token is JObject o)) throw new SaveGameException("field 'computer' must be an object.");
            var seat = (int?)o["seat"];
            var level = (string)o["level"];
            if (seat != 0 && seat != 1) throw new SaveGameException("field 'computer.seat' must be 0 or 1.");
            if (!Enum.TryParse(level, out BotLevel l) || !Enum.IsDefined(typeof(BotLevel), l))
                throw new SaveGameException("field 'computer.level' is unknown: " + level);
            return new ComputerOpponent(PlayerId.FromIndex(seat.Value), l);
        }
    }

    /// <summary>The computer seat of a match: which seat it plays, and how strong it is.</summary>
    public sealed class ComputerOpponent
    {
        public PlayerId Seat { get; }
        public BotLevel Level { get; }

        public ComputerOpponent(PlayerId seat, BotLevel level)
        {
            Seat = seat;
            Level = level;
        }
    }
}
