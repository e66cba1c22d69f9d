/*
 * Converts every protocol message to and from one flat JSON object: the "m" property names its
 * kind, and the other properties hold its fields. ToJson matches on the runtime type, builds a
 * body object and lets Named put the "m" tag in front of it. FromJson reads "m" and rebuilds the
 * matching type. Commands, events and views are handed to CommandWire, EventJson and ViewJson, and
 * the identity writer or reader goes with them. A document only reads back correctly when its
 * reader uses the same identity mapping as its writer. Read errors come out as ProtocolExceptions
 * prefixed with the message name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Net.Protocol
{
    /// <summary>Carries a <see cref="Message"/> as JSON and back.</summary>
    public static class MessageJson
    {
        /// <summary>The JSON object an in-memory message is carried as.
        ///
        /// <paramref name="ids"/> is the way card identities are written for the
        /// document (see <see cref="WireIds"/>); left out, identities are written
        /// the way they are held.</summary>
        public static JObject ToJson(Message m, IIdWriter ids = null)
        {
            // A null writer falls back to WireIds.Same. The one writer is then passed to every
            // nested command, event, view and known-card table, so a single message never mixes
            // two identity mappings.
            ids = ids ?? WireIds.Same;
            // Each case picks the "m" name that FromJson switches on. Most names equal the class
            // name, but ErrorMessage is sent as "Error", so a rename has to be made on both sides.
            switch (m)
            {
                case Hello x: return Named("Hello", new JObject {
                    ["protocol"] = x.Protocol, ["engine"] = Wire.Str(x.EngineVersion), ["build"] = Wire.Str(x.Build),
                    ["name"] = Wire.Str(x.Name), ["dataVersion"] = x.DataVersion, ["dataHash"] = Wire.Str(x.DataHash) });
                case DataReady x: return Named("DataReady", new JObject { ["version"] = x.Version });
                case CreateMatch x: return Named("CreateMatch", new JObject {
                    ["deck"] = Wire.Str(x.DeckId), ["settings"] = Settings(x.Settings),
                    ["computer"] = Wire.Str(x.Computer), ["computerDeck"] = Wire.Str(x.ComputerDeckId),
                    ["computerName"] = Wire.Str(x.ComputerName) });
                case JoinMatch x: return Named("JoinMatch", new JObject { ["code"] = Wire.Str(x.Code), ["deck"] = Wire.Str(x.DeckId) });
                case SetReady x: return Named("SetReady", new JObject { ["ready"] = x.Ready });
                // Seq and Basis go out as plain numbers. Only the nested command passes through
                // the identity writer.
                case Submit x: return Named("Submit", new JObject {
                    ["seq"] = x.Seq, ["basis"] = x.Basis, ["command"] = CommandWire.ToJson(x.Command, ids) });
                case Reconnect x: return Named("Reconnect", new JObject { ["token"] = Wire.Str(x.Token) });
                case Leave _: return Named("Leave", new JObject());
                case Rematch x: return Named("Rematch", new JObject { ["wanted"] = x.Wanted });
                case Ping x: return Named("Ping", new JObject { ["time"] = x.Time });

                case Welcome x: return Named("Welcome", new JObject {
                    ["serverBuild"] = Wire.Str(x.ServerBuild), ["dataVersion"] = x.DataVersion,
                    ["dataHash"] = Wire.Str(x.DataHash), ["download"] = Wire.Str(x.DownloadUrl) });
                // Enums are written by their member names via ToString, and FromJson reads them
                // back with ReadEnum. Renaming an enum member therefore changes the wire form.
                case Rejected x: return Named("Rejected", new JObject {
                    ["reason"] = x.Reason.ToString(), ["serverNewer"] = x.ServerNewer,
                    ["download"] = Wire.Str(x.DownloadUrl), ["detail"] = Wire.Str(x.Detail) });
                case Data x: return Named("Data", new JObject { ["package"] = Package(x.Package) });
                case Seated x: return Named("Seated", new JObject { ["code"] = Wire.Str(x.Code), ["token"] = Wire.Str(x.Token) });
                case LobbyRefused x: return Named("LobbyRefused", new JObject {
                    ["error"] = x.Error.ToString(), ["detail"] = Wire.Str(x.Detail) });
                // The seats array keeps list order, and the reader rebuilds the list in that same
                // order.
                case Lobby x: return Named("Lobby", new JObject {
                    ["code"] = Wire.Str(x.Code), ["settings"] = Settings(x.Settings), ["you"] = x.You,
                    ["seats"] = new JArray(x.Seats.Select(s => (object)new JObject {
                        ["name"] = Wire.Str(s.Name), ["ready"] = s.Ready, ["connected"] = s.Connected })) });

                case GameStarted x: return Named("GameStarted", Started(x));
                case Update x: return Named("Update", UpdateJson(x, ids));
                case SubmitRejected x: return Named("SubmitRejected", new JObject {
                    ["seq"] = x.Seq, ["code"] = Wire.Str(x.Code) });
                // The nested game and current bodies are built without Named, so they carry no "m"
                // property. FromJson reads them directly with ReadStarted and ReadUpdate. Each
                // history batch pairs its events with its own known-card table.
                case Resync x: return Named("Resync", new JObject {
                    ["game"] = Started(x.Game),
                    ["history"] = new JArray(x.History.Select(h => (object)new JObject {
                        ["events"] = new JArray(h.Events.Select(e => (object)EventJson.ToJson(e, ids))),
                        ["known"] = KnownJson(h.Known, ids) })),
                    ["current"] = UpdateJson(x.Current, ids) });
                case OpponentStatus x: return Named("OpponentStatus", new JObject {
                    ["connected"] = x.Connected, ["secondsLeft"] = Wire.Int(x.SecondsLeft) });
                case GameOver x: return Named("GameOver", new JObject {
                    ["winner"] = Wire.Player(x.Winner), ["reason"] = x.Reason.ToString(), ["cause"] = x.Cause.ToString() });
                // Only the first two entries of Wanted are written, one per seat. FromJson accepts
                // exactly two booleans.
                case RematchState x: return Named("RematchState", new JObject { ["wanted"] = new JArray(x.Wanted[0], x.Wanted[1]) });

                case ServerNotice x: return Named("ServerNotice", new JObject { ["kind"] = Wire.Str(x.Kind) });
                case ErrorMessage x: return Named("Error", new JObject { ["detail"] = Wire.Str(x.Detail) });
                case Pong x: return Named("Pong", new JObject { ["time"] = x.Time });

                // A null message matches no type pattern, so it lands here and is reported as
                // "null".
                default: throw new ArgumentException("Unknown message type " + (m?.GetType().Name ?? "null") + ".");
            }
        }

        /// <summary>A message read from its document.  Unknown forms are a
        /// <see cref="ProtocolException"/>: the peer sent something this
        /// program cannot carry out, and saying so is kinder than ignoring it.
        ///
        /// <paramref name="ids"/> is the way card identities are read; see
        /// <see cref="ToJson"/> for when it matters.</summary>
        public static Message FromJson(JObject o, IIdReader ids = null)
        {
            // Mirrors ToJson: a null reader falls back to WireIds.Same and is passed to every
            // nested reader.
            ids = ids ?? WireIds.Same;
            if (o == null) throw new ProtocolException("message is missing.");
            // The "m" property is read outside the try. A failure here is therefore not prefixed
            // with a message name.
            string m = Wire.ReadStr(o, "m");
            // Every case sits inside the try, so a nested error gains the message name in front.
            // The catch filter skips errors already starting with "name:", so the prefix is never
            // doubled. For example, an unknown kind "Foo" becomes "Foo: unknown message 'Foo'.".
            try
            {
                switch (m)
                {
                    case "Hello": return new Hello {
                        Protocol = Wire.ReadInt(o, "protocol"), EngineVersion = Wire.ReadStrOrNull(o, "engine"), Build = Wire.ReadStrOrNull(o, "build"),
                        Name = Wire.ReadStrOrNull(o, "name"), DataVersion = Wire.ReadInt(o, "dataVersion"), DataHash = Wire.ReadStrOrNull(o, "dataHash") };
                    case "DataReady": return new DataReady { Version = Wire.ReadInt(o, "version") };
                    case "CreateMatch": return new CreateMatch {
                        DeckId = Wire.ReadStrOrNull(o, "deck"), Settings = ReadSettings(o, "settings"),
                        Computer = Wire.ReadStrOrNull(o, "computer"), ComputerDeckId = Wire.ReadStrOrNull(o, "computerDeck"),
                        ComputerName = Wire.ReadStrOrNull(o, "computerName") };
                    case "JoinMatch": return new JoinMatch { Code = Wire.ReadStrOrNull(o, "code"), DeckId = Wire.ReadStrOrNull(o, "deck") };
                    case "SetReady": return new SetReady { Ready = Wire.ReadBool(o, "ready") };
                    // The command is read with ObjOrNull, so an absent "command" property reaches
                    // CommandWire.FromJson as null rather than failing here.
                    case "Submit": return new Submit {
                        Seq = Wire.ReadInt(o, "seq"), Basis = Wire.ReadInt(o, "basis"), Command = CommandWire.FromJson(Wire.ObjOrNull(o, "command"), ids) };
                    case "Reconnect": return new Reconnect { Token = Wire.ReadStrOrNull(o, "token") };
                    case "Leave": return new Leave();
                    case "Rematch": return new Rematch { Wanted = Wire.ReadBool(o, "wanted") };
                    case "Ping": return new Ping { Time = Wire.ReadLong(o, "time") };

                    case "Welcome": return new Welcome {
                        ServerBuild = Wire.ReadStrOrNull(o, "serverBuild"), DataVersion = Wire.ReadInt(o, "dataVersion"),
                        DataHash = Wire.ReadStrOrNull(o, "dataHash"), DownloadUrl = Wire.ReadStrOrNull(o, "download") };
                    case "Rejected": return new Rejected {
                        Reason = Wire.ReadEnum<RejectReason>(o, "reason"), ServerNewer = Wire.ReadBool(o, "serverNewer"),
                        DownloadUrl = Wire.ReadStrOrNull(o, "download"), Detail = Wire.ReadStrOrNull(o, "detail") };
                    // Unlike "settings", the package object is required; Wire.Obj is given the
                    // name "package" for its error text.
                    case "Data": return new Data { Package = ReadPackage(Wire.Obj(o["package"], "package")) };
                    case "Seated": return new Seated { Code = Wire.ReadStrOrNull(o, "code"), Token = Wire.ReadStrOrNull(o, "token") };
                    case "LobbyRefused": return new LobbyRefused { Error = Wire.ReadEnum<LobbyError>(o, "error"), Detail = Wire.ReadStrOrNull(o, "detail") };
                    case "Lobby": return new Lobby {
                        Code = Wire.ReadStrOrNull(o, "code"), Settings = ReadSettings(o, "settings"), You = Wire.ReadInt(o, "you"),
                        Seats = Wire.Arr(o, "seats").Select((t, i) => {
                            var s = Wire.Obj(t, $"seats[{i}]");
                            return new LobbySeat { Name = Wire.ReadStrOrNull(s, "name"), Ready = Wire.ReadBool(s, "ready"), Connected = Wire.ReadBool(s, "connected") };
                        }).ToList() };

                    case "GameStarted": return ReadStarted(o);
                    case "Update": return ReadUpdate(o, ids);
                    case "SubmitRejected": return new SubmitRejected { Seq = Wire.ReadInt(o, "seq"), Code = Wire.ReadStrOrNull(o, "code") };
                    case "Resync": return new Resync {
                        Game = ReadStarted(Wire.Obj(o["game"], "game")),
                        History = Wire.Arr(o, "history").Select((t, i) => {
                            var h = Wire.Obj(t, $"history[{i}]");
                            return new HistoryBatch {
                                Events = Wire.Arr(h, "events").Select((e, j) => EventJson.FromJson(Wire.Obj(e, $"history[{i}].events[{j}]"), ids)).ToList(),
                                Known = ReadKnown(h, ids) };
                        }).ToList(),
                        Current = ReadUpdate(Wire.Obj(o["current"], "current"), ids) };
                    case "OpponentStatus": return new OpponentStatus { Connected = Wire.ReadBool(o, "connected"), SecondsLeft = Wire.ReadIntOrNull(o, "secondsLeft") };
                    case "GameOver": return new GameOver {
                        Winner = Wire.ReadPlayerOrNull(o, "winner"), Reason = Wire.ReadEnum<EndReason>(o, "reason"),
                        Cause = Wire.ReadEnum<GameOverCause>(o, "cause") };
                    case "RematchState":
                    {
                        var w = Wire.Arr(o, "wanted");
                        // Exactly two JSON booleans are required. For example, [true] fails on
                        // count and [true, 1] fails on type, each before any cast.
                        if (w.Count != 2 || w.Any(t => t.Type != JTokenType.Boolean)) throw Wire.Bad("wanted", "must be two booleans");
                        return new RematchState { Wanted = new[] { (bool)w[0], (bool)w[1] } };
                    }

                    case "ServerNotice": return new ServerNotice { Kind = Wire.ReadStrOrNull(o, "kind") };
                    case "Error": return new ErrorMessage { Detail = Wire.ReadStrOrNull(o, "detail") };
                    case "Pong": return new Pong { Time = Wire.ReadLong(o, "time") };

                    default: throw new ProtocolException("unknown message '" + m + "'.");
                }
            }
            catch (ProtocolException e) when (!e.Message.StartsWith(m + ":", StringComparison.Ordinal)) { throw new ProtocolException(m + ": " + e.Message, e); }
        }

        /// <summary>
        /// The "m" property is added first, so it leads the object. Any body property named "m"
        /// would make JObject.Add throw on the duplicate key.
        /// </summary>
        static JObject Named(string name, JObject body)
        {
            var o = new JObject { ["m"] = name };
            foreach (var m in body.Properties()) o.Add(m.Name, m.Value);
            return o;
        }

        /// <summary>
        /// Null settings are written as a default MatchSettings. The time limit goes out as its
        /// enum member name.
        /// </summary>
        static JToken Settings(MatchSettings s) => new JObject { ["timeLimit"] = (s ?? new MatchSettings()).TimeLimit.ToString() };

        static MatchSettings ReadSettings(JObject o, string name)
        {
            // When the settings object is absent, the default MatchSettings is returned. When it
            // is present, "timeLimit" must be readable as a TimeLimit.
            var inner = Wire.ObjOrNull(o, name);
            return inner == null ? new MatchSettings() : new MatchSettings { TimeLimit = Wire.ReadEnum<TimeLimit>(inner, "timeLimit") };
        }

        /// <summary>
        /// The seat is written as its Index, and ReadStarted reads it back with ReadPlayer. Only
        /// Names[0] and Names[1] are written.
        /// </summary>
        static JObject Started(GameStarted x) => new JObject {
            ["seat"] = x.Seat.Index, ["names"] = new JArray(x.Names[0], x.Names[1]),
            ["settings"] = Settings(x.Settings), ["dataVersion"] = x.DataVersion, ["againstComputer"] = x.AgainstComputer };

        static GameStarted ReadStarted(JObject o)
        {
            var names = Wire.Arr(o, "names");
            // The count is checked before the elements, so three names fail here. Any entry that
            // is not a JSON string, including null, fails inside the Select.
            if (names.Count != 2) throw Wire.Bad("names", "must hold two names");
            return new GameStarted { Seat = Wire.ReadPlayer(o, "seat"),
                Names = names.Select(t => t.Type == JTokenType.String ? (string)t : throw Wire.Bad("names", "must be strings")).ToArray(),
                Settings = ReadSettings(o, "settings"), DataVersion = Wire.ReadInt(o, "dataVersion"), AgainstComputer = Wire.ReadBool(o, "againstComputer") };
        }

        /// <summary>
        /// "answers" is written through Wire.Int, matching the ReadIntOrNull that reads it back. A
        /// missing clock is written as JSON null.
        /// </summary>
        static JObject UpdateJson(Update x, IIdWriter ids) => new JObject {
            ["seq"] = x.Seq, ["answers"] = Wire.Int(x.Answers),
            ["events"] = new JArray(x.Events.Select(e => (object)EventJson.ToJson(e, ids))),
            ["view"] = ViewJson.ToJson(x.View, ids),
            ["legal"] = new JArray(x.Legal.Select(c => (object)CommandWire.ToJson(c, ids))),
            ["known"] = KnownJson(x.Known, ids),
            ["clock"] = x.Clock == null ? null : new JObject {
                ["running"] = Wire.Player(x.Clock.Running), ["secondsLeft"] = x.Clock.SecondsLeft,
                ["timeouts"] = new JArray(x.Clock.Timeouts[0], x.Clock.Timeouts[1]) } };

        static Update ReadUpdate(JObject o, IIdReader ids)
        {
            // The clock is looked up first but is only applied after the required parts of the
            // update are read. Its checks therefore run last.
            var clock = Wire.ObjOrNull(o, "clock");
            var u = new Update {
                Seq = Wire.ReadInt(o, "seq"), Answers = Wire.ReadIntOrNull(o, "answers"),
                Events = Wire.Arr(o, "events").Select((t, i) => EventJson.FromJson(Wire.Obj(t, $"events[{i}]"), ids)).ToList(),
                View = ViewJson.FromJson(Wire.Obj(o["view"], "view"), ids),
                Legal = Wire.Arr(o, "legal").Select((t, i) => CommandWire.FromJson(Wire.Obj(t, $"legal[{i}]"), ids)).ToList(),
                Known = ReadKnown(o, ids) };
            // A ClockState is built only when ObjOrNull finds a clock object. Otherwise Clock
            // stays unset on the new Update.
            if (clock != null)
            {
                var to = Wire.Arr(clock, "timeouts");
                // There must be exactly two timeout counts, one per seat, while "running" may be
                // absent or null.
                if (to.Count != 2) throw Wire.Bad("timeouts", "must hold two counts");
                u.Clock = new ClockState { Running = Wire.ReadPlayerOrNull(clock, "running"),
                    SecondsLeft = Wire.ReadInt(clock, "secondsLeft"),
                    Timeouts = new[] { Wire.ReadInt(to[0], "timeouts"), Wire.ReadInt(to[1], "timeouts") } };
            }
            return u;
        }

        /// <summary>
        /// Entries are sorted by key, so the same table always produces the same text. Each key is
        /// an instance number passed through ids.Write and printed with invariant culture. Each
        /// value is the raw CardId.Value.
        /// </summary>
        static JObject KnownJson(Dictionary<int, CardId> known, IIdWriter ids) => new JObject(
            known.OrderBy(k => k.Key).Select(k => (object)new JProperty(ids.Write(new InstanceId(k.Key)).ToString(CultureInfo.InvariantCulture), k.Value.Value)));

        static Dictionary<int, CardId> ReadKnown(JObject o, IIdReader ids)
        {
            var known = new Dictionary<int, CardId>();
            var json = Wire.ObjOrNull(o, "known");
            // A missing "known" object reads as an empty table rather than an error.
            if (json == null) return known;
            foreach (var p in json.Properties())
            {
                // Keys are parsed with invariant culture, so "17" becomes 17, and
                // ids.Read(17).Value is what is stored. A key such as "x" is rejected. If two keys
                // map to the same number, the later one overwrites the earlier.
                if (!int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) throw Wire.Bad("known", $"has a key '{p.Name}' that is not a card id");
                known[ids.Read(number).Value] = Wire.ReadCardId(json, p.Name);
            }
            return known;
        }

        /// <summary>
        /// The package's own Hash is written next to its contents so that ReadPackage can check
        /// them against each other.
        /// </summary>
        static JObject Package(DataPackage p) => new JObject {
            ["version"] = p.Version, ["hash"] = p.Hash, ["cardSets"] = Documents(p.CardSets), ["keywords"] = p.Keywords,
            ["decks"] = Documents(p.Decks), ["board"] = p.Board, ["rules"] = Wire.Str(p.Rules) };

        static JArray Documents(IReadOnlyList<DataDocument> docs) => new JArray(docs.Select(d => (object)new JObject { ["name"] = d.Name, ["json"] = d.Json }));

        static DataPackage ReadPackage(JObject o)
        {
            // Docs is a local function over o. Each element needs a string "name" and "json", and
            // errors are indexed, for example "decks[0]".
            List<DataDocument> Docs(string name) => Wire.Arr(o, name).Select((t, i) => {
                var d = Wire.Obj(t, $"{name}[{i}]");
                return new DataDocument(Wire.ReadStr(d, "name"), Wire.ReadStr(d, "json"));
            }).ToList();
            DataPackage p;
            // An ArgumentException from building the package is rethrown as a ProtocolException
            // prefixed "package:". FromJson then adds "Data:", giving "Data: package: ...".
            try { p = new DataPackage(Wire.ReadInt(o, "version"), Docs("cardSets"), Wire.ReadStr(o, "keywords"), Docs("decks"), Wire.ReadStr(o, "board"), Wire.ReadStrOrNull(o, "rules")); }
            catch (ArgumentException e) { throw new ProtocolException("package: " + e.Message, e); }
            // The hash is compared only after the package is built, so a package whose Hash
            // differs from the carried "hash" is refused.
            if (p.Hash != Wire.ReadStr(o, "hash")) throw new ProtocolException("package: the content does not match its hash.");
            return p;
        }
    }
}
