/*
 * Checks the network protocol layer. A randomly played game supplies a realistic Update, and
 * reflection builds one instance of every event type. The first test checks that every concrete
 * message type survives frame encoding and decoding in both frame kinds. The second checks that
 * card instance ids cross the wire only as the seat's mask numbers and map back exactly. The third
 * checks that broken frames and messages raise ProtocolException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Net.Protocol;
using EltaTia.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaTia.Tests
{
    public class NetProtocolTests
    {
        /// <summary>A game some way in, with the events it made, as a server would send it to the seat to move.</summary>
        private static Update PlayedUpdate(GameData data, out GameEngine engine)
        {
            // Both decks come from the loaded data, and the Random seeded with 3 below makes the
            // sequence of chosen commands repeat on every run.
            engine = GameEngine.Create(data.Cards, data.Layout, data.Rules, data.Decks[0].Cards, data.Decks[1].Cards, 5);
            var events = new List<GameEvent>();
            var rng = new Random(3);
            // Plays at most 33 decisions and stops early at game over. Each step acts for the
            // first player the pending decision names, with a random legal command other than
            // Concede, so the game is not ended by resignation.
            for (int i = 0; i < 33 && !engine.State.IsGameOver; i++)
            {
                PlayerId p = engine.PendingDecision.Players[0];
                var legal = engine.GetLegalCommands(p).Where(c => !(c is Concede)).ToList();
                events.AddRange(engine.Submit(p, legal[rng.Next(legal.Count)]).Events);
            }
            // The seat to move after the loop supplies the view and the legal commands, so the
            // Update matches what that seat would receive.
            PlayerId seat = engine.PendingDecision.Players[0];
            var view = engine.GetView(seat);
            // Known maps each card in the seat's own hand from its instance number to its card id.
            // Seq, Answers and Clock are fixed values that only need to survive the round trip.
            return new Update
            {
                Seq = 7, Answers = 2, Events = events, View = view, Legal = engine.GetLegalCommands(seat).ToList(),
                Known = view.Self.Hand.ToDictionary(c => c.Id.Value, c => c.CardId),
                Clock = new ClockState { Running = PlayerId.P2, SecondsLeft = 12, Timeouts = new[] { 1, 0 } },
            };
        }

        /// <summary>One value of every type an event field has, so every event can be built.</summary>
        private static object Sample(Type t)
        {
            // Built once up front because both the ResolutionContext and the StackEntry samples
            // use it.
            var context = new ResolutionContext("fx", PlayerId.P2, new InstanceId(3), 9, new InstanceId(4), caster: new InstanceId(5),
                targetNames: new[] { "t" }, targets: new[] { new TargetRef(TargetSpecKind.Soul, PlayerId.P1, new SlotId("s1")) }, triggeringEntry: 1);
            // Each check compares exact types, so int and int? need separate entries. A parameter
            // type that is neither listed nor an enum throws, so an event with a new field type
            // fails the test until a sample is added here.
            if (t == typeof(int)) return 3;
            if (t == typeof(int?)) return (int?)4;
            if (t == typeof(long)) return 5L;
            if (t == typeof(bool)) return true;
            if (t == typeof(string)) return "text";
            if (t == typeof(PlayerId)) return PlayerId.P2;
            if (t == typeof(PlayerId?)) return (PlayerId?)PlayerId.P1;
            if (t == typeof(InstanceId)) return new InstanceId(7);
            if (t == typeof(InstanceId?)) return (InstanceId?)new InstanceId(8);
            if (t == typeof(SlotId)) return new SlotId("a1");
            if (t == typeof(SlotId?)) return (SlotId?)new SlotId("b2");
            if (t == typeof(CardId)) return new CardId("card-1");
            if (t == typeof(IReadOnlyList<InstanceId>)) return new[] { new InstanceId(1), new InstanceId(2) };
            if (t == typeof(IReadOnlyList<PlayerId>)) return new[] { PlayerId.P1, PlayerId.P2 };
            if (t == typeof(ChoiceOption)) return ChoiceOption.ForSlot(new SlotId("c3"), PlayerId.P2);
            if (t == typeof(IReadOnlyList<ChoiceOption>))
                return new[] { ChoiceOption.ForCard(new InstanceId(6)), ChoiceOption.ForNumber(2),
                    ChoiceOption.ForTarget(new TargetRef(TargetSpecKind.Realm, PlayerId.P2, new SlotId("r1"))) };
            if (t == typeof(ResolutionContext)) return context;
            if (t == typeof(StackEntry)) return new StackEntry(new InstanceId(9), StackEntryKind.Ambush, PlayerId.P1, new SlotId("d4"), new InstanceId(10), context, true);
            if (t == typeof(Usage)) return new Usage(new InstanceId(11), "fx", 12, 2, 1, 3);
            if (t == typeof(Grant))
                return new Grant(13, new InstanceId(14), 15, PlayerId.P2, new SlotId("e5"), new StatLine(5, 10, 15), "Fernkampf",
                    new[] { "x" }, true, false, EffectDuration.ThisTurn, PlayerId.P1, new InstanceId(16), 17, 4);
            // Enums take the last value Enum.GetValues returns, which is usually not the default,
            // so a dropped field still shows up as a difference.
            if (t.IsEnum) return Enum.GetValues(t).Cast<object>().Last();
            throw new InvalidOperationException("no sample for " + t);
        }

        /// <summary>
        /// For each type EventJson lists, this calls the constructor with the most parameters,
        /// filling every argument from Sample.
        /// </summary>
        private static List<GameEvent> EveryEvent() => EventJson.EventTypes().Select(type =>
        {
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return (GameEvent)ctor.Invoke(ctor.GetParameters().Select(p => Sample(p.ParameterType)).ToArray());
        }).ToList();

        [Fact]
        public void EveryMessageAndEveryEventRoundTripsThroughFramesPlainAndDeflated()
        {
            GameData data = DataPackage.FromFolder(CoreData.Folder, 1).Load(out _);
            Update update = PlayedUpdate(data, out _);
            // Appending every event kind to the played events makes the Update message carry all
            // of them through the round trip.
            update.Events.AddRange(EveryEvent());
            var started = new GameStarted { Seat = PlayerId.P2, Names = new[] { "Ada", "Bo" }, Settings = new MatchSettings { TimeLimit = TimeLimit.Normal }, DataVersion = 3, AgainstComputer = true };
            var messages = new List<Message>
            {
                new Hello { Build = "b", Name = "Ada", DataVersion = 1, DataHash = "h" }, new DataReady { Version = 2 },
                new CreateMatch { DeckId = "d", Computer = "Hard", ComputerDeckId = "e", ComputerName = "Bot" },
                new JoinMatch { Code = "ABCDEF", DeckId = "d" }, new SetReady { Ready = true },
                new Submit { Seq = 3, Basis = 2, Command = new CastEvent(new InstanceId(4), new SlotId("s"), new[] { new TargetRef(TargetSpecKind.Soul, PlayerId.P2, new SlotId("t")) }) },
                new Reconnect { Token = "tok" }, new Leave(), new Rematch { Wanted = true }, new Ping { Time = 123456789012 },
                new Welcome { ServerBuild = "s", DataVersion = 1, DataHash = "h", DownloadUrl = "u" },
                new Rejected { Reason = RejectReason.Banned, ServerNewer = true, Detail = "no" },
                new Data { Package = data.Package }, new Seated { Code = "ABCDEF", Token = "tok" },
                new LobbyRefused { Error = LobbyError.InvalidDeck, Detail = "short" },
                new Lobby { Code = "ABCDEF", Settings = new MatchSettings(), You = 1, Seats = { new LobbySeat { Name = "Ada", Ready = true, Connected = true } } },
                started, update, new SubmitRejected { Seq = 3, Code = "Stale" },
                new Resync { Game = started, Current = update, History = { new HistoryBatch { Events = update.Events, Known = update.Known } } },
                new OpponentStatus { Connected = false, SecondsLeft = 30 },
                new GameOver { Winner = PlayerId.P1, Reason = EndReason.Conceded, Cause = GameOverCause.Absent },
                new RematchState { Wanted = new[] { true, false } }, new ServerNotice { Kind = "update" },
                new ErrorMessage { Detail = "bad" }, new Pong { Time = 5 },
            };
            // The hand-written list must hold exactly one instance of each concrete Message
            // subclass in the protocol assembly. A new message type that is not added to the list
            // makes the sorted sequences differ.
            var all = typeof(Message).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Message)) && !t.IsAbstract);
            Assert.Equal(all.OrderBy(t => t.Name), messages.Select(m => m.GetType()).OrderBy(t => t.Name));

            var kinds = new HashSet<byte>();
            foreach (Message m in messages)
            {
                // The first byte of a frame is its kind, collected to check that both encodings
                // occur.
                byte[] frame = Frames.Encode(m);
                kinds.Add(frame[0]);
                Message back = Frames.DecodeMessage(frame, ProtocolInfo.MaxServerMessage);
                // Messages are compared through their JSON form, so any field lost or altered in
                // encoding or decoding fails with the message's type name.
                Assert.True(JToken.DeepEquals(MessageJson.ToJson(m), MessageJson.ToJson(back)), m.GetType().Name + " changed on the way");
            }
            // Both Plain and Deflated frames must appear among these messages. If Encode produced
            // only one kind for all of them, this fails.
            Assert.Equal(new byte[] { Frames.Plain, Frames.Deflated }, kinds.OrderBy(k => k));
        }

        [Fact]
        public void CardsCrossTheWireOnlyAsTheSeatsMaskNumbers()
        {
            Update update = PlayedUpdate(DataPackage.FromFolder(CoreData.Folder, 1).Load(out _), out _);
            var visible = update.View.AllVisibleCards().Select(c => c.Id).ToList();
            var mask = new IdMask();
            // The mask is opened over the visible card ids and the cards the viewer saw revealed
            // in the events, used while serializing, then closed. Issued maps each wire number
            // back to the real InstanceId.
            mask.Begin(visible, Reveals.In(update.Events, update.View.Viewer));
            JObject sent = MessageJson.ToJson(update, mask);
            mask.End(visible);

            var client = (Update)MessageJson.FromJson(sent);
            // The decoded view's card ids are wire numbers, and in order they must translate back
            // through Issued to the original visible ids.
            Assert.Equal(visible, client.View.AllVisibleCards().Select(c => mask.Issued[c.Id.Value]));
            Assert.NotEmpty(client.Known);
            // Known arrives keyed by wire numbers, and each must translate back to the hand card
            // holding the same card id the server sent.
            Assert.All(client.Known, k => Assert.Equal(update.Known[mask.Issued[k.Key].Value], k.Value));
            // Requires a RecruitSoul among the decoded legal commands, so the list being compared
            // is not empty.
            Assert.Contains(client.Legal, c => c is RecruitSoul);
            // Each decoded command, read back through CommandWire with the mask, must serialize
            // the same as the server's original command. This shows the wire numbers inside
            // commands convert back to real ids.
            Assert.Equal(update.Legal.Select(c => CommandJson.ToJson(c).ToString()),
                client.Legal.Select(c => CommandJson.ToJson(CommandWire.FromJson(CommandJson.ToJson(c), mask)).ToString()));
        }

        [Fact]
        public void MalformedFramesAndMessagesAreProtocolErrors()
        {
            // Builds a frame from the Plain kind byte followed by the UTF-8 bytes of the JSON.
            byte[] Plain(string json) => new[] { Frames.Plain }.Concat(Encoding.UTF8.GetBytes(json)).ToArray();
            // The cases are an empty frame, unknown kind byte 7, a JSON array, truncated JSON,
            // undecodable deflate bytes, an unknown message name, a string where seq needs a
            // number, an unknown command type, and an otherwise valid Ping padded with 200 spaces.
            var frames = new[]
            {
                new byte[0], new byte[] { 7, (byte)'{', (byte)'}' }, Plain("[1,2]"), Plain("{\"m\":"),
                new byte[] { Frames.Deflated, 0xFF, 0xFF, 0xFF }, Plain("{\"m\":\"Nope\"}"),
                Plain("{\"m\":\"Submit\",\"seq\":\"x\",\"basis\":1,\"command\":{\"type\":\"EndPhase\"}}"),
                Plain("{\"m\":\"Submit\",\"seq\":1,\"basis\":1,\"command\":{\"type\":\"Fly\"}}"),
                Plain("{\"m\":\"Ping\",\"time\":1," + new string(' ', 200) + "}"),
            };
            // The limit here is 128 bytes, so the padded Ping fails on size alone, while every
            // other case stays under it and fails on its content.
            foreach (byte[] frame in frames)
                Assert.Throws<ProtocolException>(() => Frames.DecodeMessage(frame, 128));
        }
    }
}
