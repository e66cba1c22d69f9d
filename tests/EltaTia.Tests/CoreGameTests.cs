/*
 * Exercises the engine from the shipped data the way a host does, through Driver: each step reads
 * the pending decision, asks for that player's legal commands and submits one. RandomStep and
 * PlayRandom pick with a seeded Random, so each seed replays the same game. Advance instead takes
 * a preferred or plain command and stops once a condition holds. The tests check that random games
 * end, that legality and rejection agree and that refusals leave the state hash untouched. They
 * also check that a player's view hides the opponent's hand, and that clones, determinized copies
 * and replays stay independent and reproduce the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Determinism;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Events;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>Drives a GameEngine the way a host does: asks who decides, picks a legal command, submits it.</summary>
    internal static class Driver
    {
        /// <summary>
        /// Decks[0] plays as P1 and Decks[1] as P2 under the default rules; the seed fixes the
        /// engine's shuffles, so equal seeds start equal games.
        /// </summary>
        public static GameEngine Shipped(CoreData data, ulong seed) =>
            GameEngine.Create(data.Cards, data.Layout, RulesConfig.Default, data.Decks[0].Cards, data.Decks[1].Cards, seed);

        /// <summary>Submits one random legal command (never Concede) of a player the engine waits for.</summary>
        public static (PlayerId Player, Command Command, SubmitResult Result) RandomStep(GameEngine e, Random rng)
        {
            PendingDecision d = e.PendingDecision;
            Assert.NotNull(d);
            // A decision may wait on more than one player at once (both choose a leader together),
            // so one of the waiting players is drawn at random.
            PlayerId p = d.Players[rng.Next(d.Players.Count)];
            // Concede is left out so that random games end through play rather than by surrender.
            var legal = e.GetLegalCommands(p).Where(c => !(c is Concede)).ToList();
            Assert.True(legal.Count > 0, "no legal command for " + p + " at " + d);
            Command cmd = legal[rng.Next(legal.Count)];
            SubmitResult r = e.Submit(p, cmd);
            Assert.True(r.Accepted, cmd + " offered as legal but rejected: " + r.Detail);
            return (p, cmd, r);
        }

        /// <summary>Plays random legal commands until the game ends; returns every command and event.</summary>
        public static (List<Command> Commands, List<GameEvent> Events) PlayRandom(GameEngine e, Random rng, int maxSteps = 5000)
        {
            var commands = new List<Command>();
            var events = new List<GameEvent>();
            // Stops at game over or after maxSteps submits without failing; callers check
            // IsGameOver themselves.
            for (int i = 0; i < maxSteps && !e.State.IsGameOver; i++)
            {
                var step = RandomStep(e, rng);
                commands.Add(step.Command);
                events.AddRange(step.Result.Events);
            }
            return (commands, events);
        }

        /// <summary>
        /// Commands that move the game on without spending a card; Advance falls back to the first
        /// of these in the engine's legal order.
        /// </summary>
        private static bool Plain(Command c) =>
            c is ChooseLeader || c is PassSetupRecruit || c is MulliganDone || c is ChooseProactiveSlot
            || c is PassPriority || c is EndPhase || c is MakeChoice;

        /// <summary>
        /// Submits the first preferred legal command, else the plainest one (choose a leader, pass, end the
        /// phase, first option), until the condition holds. Returns every event.
        /// </summary>
        public static List<GameEvent> Advance(GameEngine e, Func<GameEngine, bool> until,
            Func<PlayerId, Command, bool> prefer = null, int guard = 3000)
        {
            var events = new List<GameEvent>();
            for (int i = 0; i < guard; i++)
            {
                // The condition is tested before each submit, so a state that already holds
                // returns at once with an empty event list.
                if (until(e)) return events;
                PendingDecision d = e.PendingDecision;
                Assert.NotNull(d);
                // Always acts for the first waiting player; where both decide, the other is asked
                // on a later pass of the loop.
                PlayerId p = d.Players[0];
                var legal = e.GetLegalCommands(p);
                // A preferred command wins; otherwise the first plain one is taken, and First
                // throws if the legal list holds none.
                Command cmd = (prefer == null ? null : legal.FirstOrDefault(c => prefer(p, c))) ?? legal.First(Plain);
                SubmitResult r = e.Submit(p, cmd);
                Assert.True(r.Accepted, cmd + " rejected: " + r.Detail);
                events.AddRange(r.Events);
            }
            // Reached only after guard submits without the condition ever holding.
            throw new Xunit.Sdk.XunitException("the game did not reach the expected state");
        }
    }

    public class CoreGameTests
    {
        private static readonly CoreData Data = CoreData.Load();

        [Fact]
        public void RandomLegalGamesFromShippedDataEndWithGameEnded()
        {
            var used = new HashSet<Type>();
            var happened = new HashSet<Type>();
            // The engine seed and the Random seed both follow the loop variable, so the three
            // games are the same on every run.
            for (ulong seed = 1; seed <= 3; seed++)
            {
                GameEngine engine = Driver.Shipped(Data, seed);
                var (commands, events) = Driver.PlayRandom(engine, new Random((int)seed));

                Assert.True(engine.State.IsGameOver, "seed " + seed + " did not end");
                Assert.IsType<GameEnded>(events.Last());
                Assert.Null(engine.PendingDecision);
                Assert.Empty(engine.GetLegalCommands(PlayerId.P1));
                used.UnionWith(commands.Select(c => c.GetType()));
                happened.UnionWith(events.Select(e => e.GetType()));
            }
            // The command and event types are pooled over all three games, and each listed type
            // must occur in at least one of them. A change to rules or data that stops random play
            // from reaching one of these types fails here.
            foreach (Type t in new[] { typeof(ChooseLeader), typeof(MulliganDone), typeof(RecruitSoul), typeof(CastEvent),
                         typeof(InvokeRealm), typeof(EquipArmament), typeof(LayAmbush), typeof(SetOffAmbush),
                         typeof(DeclareAttack), typeof(ActivateEffect), typeof(PassPriority), typeof(EndPhase) })
                Assert.Contains(t, used);
            foreach (Type t in new[] { typeof(DamageDealt), typeof(SoulCaptured), typeof(WindowOpened), typeof(StackEntryResolved) })
                Assert.Contains(t, happened);
        }

        [Fact]
        public void LegalCommandsAreAcceptedAndIllegalOnesRejectedWithoutChange()
        {
            GameEngine engine = Driver.Shipped(Data, 7);
            PendingDecision first = engine.PendingDecision;
            Assert.Equal(DecisionKind.ChooseLeader, first.Kind);
            Assert.Equal(PlayerId.Both, first.Players);

            // Only leaders may be chosen; any other deck card is refused and nothing changes.
            var p1 = engine.State.Player(PlayerId.P1);
            InstanceId notLeader = p1.Deck.First(id => !engine.State.Definition(id).IsLeader);
            // A refused command must leave the hash equal and record no replay step.
            ulong hash = engine.StateHash;
            SubmitResult refused = engine.Submit(PlayerId.P1, new ChooseLeader(notLeader));
            Assert.False(refused.Accepted);
            Assert.Equal(RejectionCode.NotALeader, refused.Rejection);
            Assert.Equal(hash, engine.StateHash);
            Assert.Empty(engine.Replay.Steps);
            Assert.All(engine.GetLegalCommands(PlayerId.P1).OfType<ChooseLeader>(),
                c => Assert.True(engine.State.Definition(c.Card).IsLeader));

            // In the turns: the other player's EndPhase is out of turn; every offered command is accepted (on a clone).
            Driver.Advance(engine, e => e.State.Step == Step.Preparation);
            PlayerId turn = engine.State.TurnPlayer;
            Assert.Equal(new[] { turn }, engine.PendingDecision.Players);
            hash = engine.StateHash;
            SubmitResult outOfTurn = engine.Submit(turn.Opponent, new EndPhase());
            Assert.Equal(RejectionCode.NotYourTurn, outOfTurn.Rejection);
            // Passing priority with no window open is refused with its own code, distinct from the
            // out-of-turn refusal.
            SubmitResult noWindow = engine.Submit(turn, new PassPriority());
            Assert.Equal(RejectionCode.NoWindow, noWindow.Rejection);
            Assert.Equal(hash, engine.StateHash);

            var rng = new Random(7);
            for (int i = 0; i < 150 && !engine.State.IsGameOver; i++)
            {
                PlayerId p = engine.PendingDecision.Players[0];
                foreach (Command c in engine.GetLegalCommands(p))
                    Assert.True(engine.Clone().Submit(p, c).Accepted, c + " offered but refused");
                // Commands other than Concede may be offered to the opponent only while the
                // opponent is among the waiting players; an empty list passes.
                Assert.All(engine.GetLegalCommands(p.Opponent).Where(c => !(c is Concede)),
                    c => Assert.True(engine.PendingDecision.Players.Contains(p.Opponent), c + " offered to a player not deciding"));
                Driver.RandomStep(engine, rng);
            }
        }

        [Fact]
        public void ViewShowsOwnHandAndHidesOpponentsHand()
        {
            GameEngine engine = Driver.Shipped(Data, 3);
            Driver.Advance(engine, e => e.State.Step == Step.SetupRecruit);

            var view = engine.GetView(PlayerId.P1);
            var own = engine.State.Player(PlayerId.P1).Hand;
            Assert.Equal(own, view.Self.Hand.Select(c => c.Id));
            Assert.All(view.Self.Hand, c => Assert.Equal(engine.State.Instance(c.Id).CardId, c.CardId));
            Assert.Equal(engine.State.Player(PlayerId.P2).Hand.Count, view.Opponent.HandCount);
            // Checked first so that the empty opponent hand below shows hiding, not a hand that
            // happens to be empty.
            Assert.True(view.Opponent.HandCount > 0);
            Assert.Empty(view.Opponent.Hand);
        }

        [Fact]
        public void ReplayRoundTripsAndCloneAndDeterminizeLeaveTheEngineAlone()
        {
            GameEngine engine = Driver.Shipped(Data, 5);
            var rng = new Random(5);
            for (int i = 0; i < 60; i++) Driver.RandomStep(engine, rng);

            ulong hash = engine.StateHash;
            int steps = engine.Replay.Steps.Count;
            GameEngine clone = engine.Clone();
            // Determinize gives a separate engine seen from P1 with seed 99. The clone and the
            // determinized copy are both played to the end, which shows that neither of them
            // touches the original.
            GameEngine world = engine.Determinize(PlayerId.P1, 99);
            Assert.Equal(hash, clone.StateHash);
            Driver.PlayRandom(clone, new Random(1));
            Driver.PlayRandom(world, new Random(2));
            Assert.True(clone.State.IsGameOver && world.State.IsGameOver);
            Assert.Equal(hash, engine.StateHash);
            Assert.Equal(steps, engine.Replay.Steps.Count);

            Driver.PlayRandom(engine, rng);
            Replay back = Replay.FromJson(engine.Replay.ToJson());
            // The rerun rebuilds the game from the parsed replay with only the card database and
            // layout supplied, and must reach the same hash and the same winner.
            GameEngine rerun = ReplayRunner.Run(back, Data.Cards, Data.Layout);
            Assert.Equal(engine.StateHash, rerun.StateHash);
            Assert.Equal(engine.State.Winner, rerun.State.Winner);
        }
    }
}
