/*
 * Tests the computer player against the shipped engine: whole games played by bots of every level,
 * a Decide that leaves the engine unchanged and repeats itself for the same seed, the setup
 * policy's leader and mulligan choices, and the position evaluator's preference for a capture.
 * Each test builds an engine from the shared CoreData with a fixed seed. It then repeatedly reads
 * the pending decision, asks a bot for a command for the decision's first player and submits it,
 * asserting that the engine accepts it. Every loop has a step cap (3000 or 60), so a game that
 * stalls fails an assertion instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Bot;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Decisions;
using Xunit;

namespace EltaTia.Tests
{
    public class BotTests
    {
        /// <summary>
        /// Loaded once and shared by all tests; each engine gets its own seed through
        /// Driver.Shipped.
        /// </summary>
        private static readonly CoreData Data = CoreData.Load();

        [Fact]
        public void ComputerPlayersAtEveryLevelPlayAGameToItsEnd()
        {
            var engine = Driver.Shipped(Data, 7);
            var bots = new[] { new ComputerPlayer(BotLevel.Easy), new ComputerPlayer(BotLevel.Medium), new ComputerPlayer(BotLevel.Hard) };
            var kinds = new HashSet<DecisionKind>();
            // At most 3000 decisions are made; if the game is still running after that, the
            // assertion after the loop fails.
            for (int i = 0; i < 3000 && !engine.State.IsGameOver; i++)
            {
                PendingDecision d = engine.PendingDecision;
                kinds.Add(d.Kind);
                // Only the first player listed on the decision is answered; the loop comes back
                // for any other player on a later step.
                PlayerId seat = d.Players[0];
                // The index (i + seat.Index) % 3 rotates the bot levels, so every level plays from
                // both seats; for example, i = 4 and a seat index of 1 give 5 % 3 = 2, which is
                // the Hard bot. The step counter serves as the seed, so each call gets a different
                // one.
                Command cmd = bots[(i + seat.Index) % 3].Decide(engine, seat, (ulong)i);
                var r = engine.Submit(seat, cmd);
                Assert.True(r.Accepted, d.Kind + ": " + cmd + " rejected: " + r.Rejection + " " + r.Detail);
            }
            Assert.True(engine.State.IsGameOver);
            // Checks the set of decision kinds met during the game against the five setup and play
            // kinds, using xUnit's set assertion.
            Assert.Subset(kinds, new HashSet<DecisionKind> { DecisionKind.ChooseLeader, DecisionKind.Mulligan, DecisionKind.SetupRecruit, DecisionKind.MainPhase, DecisionKind.Priority });
        }
    
        [Fact]
        public void DecideLeavesTheEngineAsItWasAndTheSameSeedGivesTheSameCommand()
        {
            var engine = Driver.Shipped(Data, 11);
            var bot = new ComputerPlayer(BotLevel.Medium);
            for (int i = 0; i < 60 && !engine.State.IsGameOver; i++)
            {
                PlayerId seat = engine.PendingDecision.Players[0];
                // The hash taken before Decide must match the one taken after it, which shows that
                // choosing a command did not change the engine's state.
                ulong hash = engine.StateHash;
                Command first = bot.Decide(engine, seat, 99);
                Assert.Equal(hash, engine.StateHash);
                // A second, fresh Medium bot given the same seed must return the same command.
                // Both commands are compared as JSON text, so two separately built commands with
                // the same content count as equal.
                Assert.Equal(CommandJsonText(first), CommandJsonText(new ComputerPlayer(BotLevel.Medium).Decide(engine, seat, 99)));
                Assert.True(engine.Submit(seat, first).Accepted);
            }
        }

        private static string CommandJsonText(Command c) => EltaTia.Core.Determinism.CommandJson.ToJson(c).ToString();

        [Fact]
        public void SetupPolicyChoosesTheStrongestLeaderAndKeepsSoulsInHand()
        {
            var engine = Driver.Shipped(Data, 3);
            PlayerId seat = engine.PendingDecision.Players[0];
            var leaders = engine.GetLegalCommands(seat).OfType<ChooseLeader>().ToList();
            // The best value is taken over all legal leaders; the chosen card only has to match
            // that value, so a tie between leaders still passes.
            var best = leaders.Max(l => SetupPolicy.CardValue(engine.State.Definition(l.Card)));
            var chosen = (ChooseLeader)new ComputerPlayer(BotLevel.Hard).Decide(engine, seat, 1);
            Assert.Equal(best, SetupPolicy.CardValue(engine.State.Definition(chosen.Card)));

            var bot = new ComputerPlayer(BotLevel.Hard);
            Driver.Advance(engine, e => e.PendingDecision.Kind == DecisionKind.Mulligan);
            // Each player in turn answers the mulligan until the pending decision is of another
            // kind.
            while (engine.PendingDecision.Kind == DecisionKind.Mulligan)
            {
                PlayerId p = engine.PendingDecision.Players[0];
                Assert.True(engine.Submit(p, bot.Decide(engine, p, 5)).Accepted);
            }
            foreach (PlayerId p in PlayerId.Both)
                Assert.Contains(engine.GetView(p).Self.Hand, c => engine.State.Cards.Get(c.CardId).Type == EltaTia.Core.Data.CardType.Soul);
        }

        [Fact]
        public void EvaluatorScoresACaptureAboveLettingTheTurnPass()
        {
            var eval = new PositionEvaluator();
            var engine = Driver.Shipped(Data, 5);
            var bot = new ComputerPlayer(BotLevel.Easy);
            // The Easy bot moves the game on until a position comes up where some legal attack
            // captures a soul.
            for (int i = 0; i < 3000 && !engine.State.IsGameOver; i++)
            {
                PlayerId seat = engine.PendingDecision.Players[0];
                foreach (var attack in engine.GetLegalCommands(seat).OfType<DeclareAttack>())
                {
                    // The attack is tried on a clone, so the main engine stays at the position
                    // that is compared below.
                    var hit = engine.Clone();
                    var events = new List<EltaTia.Core.Events.GameEvent>(hit.Submit(seat, attack).Events);
                    // Priority is passed for whoever holds it, and the events are collected, until
                    // the decision is no longer a priority decision. This lets a SoulCaptured
                    // event raised after the declaration be seen.
                    while (!hit.State.IsGameOver && hit.PendingDecision.Kind == DecisionKind.Priority)
                        events.AddRange(hit.Submit(hit.PendingDecision.Players[0], new PassPriority()).Events);
                    // Attacks that end the game or capture nothing are skipped, so only the
                    // compared case gets past this check.
                    if (hit.State.IsGameOver || !events.OfType<EltaTia.Core.Events.SoulCaptured>().Any()) continue;
                    var pass = engine.Clone();
                    Assert.True(pass.Submit(seat, new EndPhase()).Accepted);
                    // Scored from the attacker's seat, the capture must rate above simply ending
                    // the phase from the same position.
                    Assert.True(eval.Evaluate(hit, seat) > eval.Evaluate(pass, seat));
                    return;
                }
                Assert.True(engine.Submit(seat, bot.Decide(engine, seat, (ulong)i)).Accepted);
            }
            // Reached only when the game ended or the step cap ran out without any capturing
            // attack.
            Assert.Fail("no capturing attack came up");
        }
    }
}
