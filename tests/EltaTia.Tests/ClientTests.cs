/*
 * Tests the client logic without a Unity scene. It covers loading the shipped core data together
 * with the client's slot positions and German texts through GameDataLoader, refusing a text table
 * with a missing key or illegal rules, the official data cache keeping recent versions, and the
 * game log and presentation planner on a hot-seat game. The static fields load the content once
 * and build GameData from it for HotseatTable. Choose, Move and PlayHotseat drive a table with
 * random picks through Interaction, confirming every handover, within a step cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Input;
using EltaTia.Client.Presentation;
using EltaTia.Client.Session;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Net.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The client logic as the Unity client drives it: its loaders, its data cache, its game log and planner.</summary>
    public class ClientTests
    {
        private static readonly string Resources = Path.Combine(CoreData.Repo,
            "003_client", "src", "Runtime", "Unity", "Resources", "EltaTia");

        /// <summary>
        /// Loaded once for all tests; the errors are thrown away here and checked in
        /// ShippedCoreAndClientDataLoad instead.
        /// </summary>
        private static readonly LoadedContent Content = LoadShipped(File.ReadAllText(Path.Combine(Resources, "german.json")), out _);

        private static readonly GameData Data = new GameData(Content.Package, Content.Cards, Content.Layout,
            Content.Rules, Content.Decks, Content.DataVersion);

        /// <summary>
        /// The German text comes in as a string, so a test can hand over an edited copy while core
        /// data, board.json and positions.json come from disk.
        /// </summary>
        private static LoadedContent LoadShipped(string german, out List<string> errors) =>
            GameDataLoader.Load(GameDataLoader.ReadCoreData(CoreData.Folder, File.ReadAllText(Path.Combine(CoreData.Folder, "board.json")),
                File.ReadAllText(Path.Combine(Resources, "positions.json")), german), out errors);

        /// <summary>A random way through the picks to one command, never a concession; buttons now and then, so phases move on.</summary>
        private static Command Choose(Interaction walk, Random rng)
        {
            while (true)
            {
                // Concede buttons are removed, so a random game can only end by play.
                var options = walk.Options.Where(o => o is not PickButton { Kind: ButtonKind.Concede }).ToList();
                var buttons = options.Where(o => o is PickButton).ToList();
                // When buttons are offered, a roll below 35 out of 100 picks a random button;
                // otherwise any option is drawn, buttons included. For example, a roll of 20 with
                // two buttons on offer picks one of those two.
                var pick = buttons.Count > 0 && rng.Next(100) < 35 ? buttons[rng.Next(buttons.Count)] : options[rng.Next(options.Count)];
                var outcome = walk.Pick(pick);
                // Each pick either completes a command or hands back the next interaction to pick
                // from.
                if (outcome.Command != null) return outcome.Command;
                walk = outcome.Next;
            }
        }

        /// <summary>One move of the table's viewer when it must decide; false when there was nothing to do.</summary>
        private static bool Move(GameTable table, Random rng)
        {
            var game = table.Game;
            // Nothing is done when there is no game, the game is over, the viewer has nothing to
            // decide, or an answer is still awaited.
            if (game == null || game.IsOver || !game.MustDecide || game.AwaitingAnswer) return false;
            table.Submit(Choose(Interaction.Create(game.View, game.Legal, game.Seat), rng));
            return true;
        }

        /// <summary>Plays the hot-seat table on, confirming each handover, until the condition holds.</summary>
        private static void PlayHotseat(HotseatTable table, Random rng, Func<bool> until)
        {
            // At most 20000 steps; each step confirms a handover, makes a move, or ticks the table
            // when neither is possible.
            for (var i = 0; i < 20000 && !until(); i++)
            {
                if (table.HandoverPending)
                {
                    var decider = table.Decider;
                    table.ConfirmHandover();
                    // After the handover is confirmed, the viewer must be the seat that was
                    // waiting to decide.
                    Assert.Equal(decider, table.Viewer);
                }
                else if (!Move(table, rng)) table.Tick();
            }
            // On failure, the message reports the pending decision and the step where play
            // stopped.
            Assert.True(until(), $"the game did not get there: {table.Game?.View?.Pending} at {table.Game?.View?.Step}");
        }

        [Fact]
        public void ShippedCoreAndClientDataLoad()
        {
            LoadShipped(File.ReadAllText(Path.Combine(Resources, "german.json")), out var errors);
            Assert.Empty(errors);
            // Two decks must load, every soul slot in the layout needs a position, and the turn
            // banner must fill in the turn number and name around an en dash.
            Assert.Equal(2, Content.Decks.Count);
            Assert.All(Content.Layout.SoulSlots, s => Assert.True(Content.Positions.HasSlot(s.Id)));
            Assert.Equal("Zug 3 – Anna", Content.Text.Get(TextKeys.TurnBanner, 3, "Anna"));
            Assert.NotNull(Content.Package.Hash);

            var root = Path.Combine(Resources, "Battlefields");
            // The battlefield index is read first; each battlefield's own file is then read
            // through the callback using its id as a folder name.
            var battlefields = BattlefieldCatalog.Load(File.ReadAllText(Path.Combine(root, "battlefields.json")),
                id => File.ReadAllText(Path.Combine(root, id, "battlefield.json")));
            Assert.Equal(BattlefieldKind.Plain, battlefields.Default.Kind);
            Assert.All(battlefields.All, b => Assert.True(Content.Text.Has(b.NameKey)));
        }

        [Fact]
        public void TextTableMissingAKeyIsRefusedNamingIt()
        {
            var german = JObject.Parse(File.ReadAllText(Path.Combine(Resources, "german.json")));
            ((JObject)german["texts"]).Remove(TextKeys.Pass);
            Assert.Null(LoadShipped(german.ToString(), out var errors));
            Assert.Contains(errors, e => e.Contains("'" + TextKeys.Pass + "'"));
        }

        [Fact]
        public void AnIllegalRulesDocumentIsRefused()
        {
            var texts = GameDataLoader.FromPackage(Content.Package, File.ReadAllText(Path.Combine(Resources, "positions.json")),
                File.ReadAllText(Path.Combine(Resources, "german.json")));
            // The rules text sets Section2_3KeepCount to 6 and Section2_3DrawCount to 4. Loading
            // must be refused with an error that starts with the keep count field.
            texts.Rules = "{ \"Section2_3DrawCount\": 4, \"Section2_3KeepCount\": 6 }";
            Assert.Null(GameDataLoader.Load(texts, out var errors));
            Assert.Contains(errors, e => e.StartsWith("rules: Section2_3KeepCount"));
        }

        [Fact]
        public void TheDataCacheKeepsTheNewestThreeVersions()
        {
            var root = Path.Combine(Path.GetTempPath(), "eltatia-cache-" + Guid.NewGuid().ToString("N"));
            try
            {
                var cache = new OfficialDataCache(root);
                var server = OfficialDataCache.ServerKey(new Uri("ws://127.0.0.1:7777/ws"));
                // Versions 1 to 4 are stored. Version 4 is the newest and version 2 is still found
                // by its hash, but version 1 has been dropped, so three versions remain.
                for (var v = 1; v <= 4; v++) cache.Store(server, Content.Package.WithVersion(v));
                Assert.Equal(4, cache.Newest(server).Version);
                Assert.NotNull(cache.Get(server, 2, Content.Package.Hash));
                Assert.Null(cache.Get(server, 1));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void GameLogWritesGermanAndThePlannerHidesTheOpponentsCards()
        {
            // A fixed seed function and an in-memory autosave store keep the game repeatable and
            // off the disk.
            using var table = HotseatTable.Start(Data, new[] { "Anna", "Ben" }, Data.Decks[0].Id, Data.Decks[1].Id,
                new MemoryAutosaveStore(), () => 5UL);
            var log = new GameLog(Content.Text, new[] { "Anna", "Ben" }, Content.Cards);
            var viewer = PlayerId.P1;
            // Play stops at turn 3 or later, with a handover waiting for P1.
            PlayHotseat(table, new Random(5), () => table.Game?.View?.TurnNumber >= 3 && table.HandoverPending && table.Decider == viewer);
            // Confirming the handover returns the events P1 has not yet seen; the log and the
            // planner are both given these events.
            var events = table.ConfirmHandover();
            var facts = CardFacts.From(table.Game.Cards, table.Game.View);
            var lines = log.Describe(facts, viewer, events).Select(l => l.Text).ToList();
            var steps = PresentationPlanner.Plan(facts, viewer, events);

            // A turn heading must end with the second player's name, and a draw line must be
            // written for that player.
            Assert.Contains(lines, l => l.StartsWith("— Zug ") && l.EndsWith(": Ben —"));
            Assert.Contains("Ben zieht eine Karte.", lines);
            var opponentsHand = steps.OfType<MoveCardStep>().Where(m => m.Owner == viewer.Opponent && m.To.ZoneValue == ClientZone.Hand).ToList();
            Assert.NotEmpty(opponentsHand);
            // Every move of a card into the opponent's hand must carry no card and no face, and
            // must not be face up, so the viewer never learns the card.
            Assert.All(opponentsHand, m => Assert.True(m.Card == null && m.Face == null && !m.FaceUp));
        }
    }
}
