/*
 * Plays the shipped cards through GameEngine in decks built to isolate one rule each: battle
 * damage and leader capture, static stat changes with keywords and armaments, an optional trigger,
 * an instant trigger with a choice, and an ambush that negates an effect. Deck builds the lists
 * from short names, and Game lifts the copy limit so that one card can fill a deck. Driver.Advance
 * moves each game to the step under test, and SetupRecruits steers it where souls must stand on
 * given slots. Assertions read a GameState fetched once and kept, and expect it to follow later
 * submits; refusals are checked by their rejection codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Rules;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>Rules driven through GameEngine with the shipped cards in hand-made decks (P1 gets the first deck).</summary>
    public class CoreRulesTests
    {
        private static readonly CoreData Data = CoreData.Load();
        /// <summary>
        /// "leader" is the leader's slot; "left-1" and "left-2" are the soul slots these tests fill
        /// during setup recruit.
        /// </summary>
        private static readonly SlotId Leader = new SlotId("leader"), Left2 = new SlotId("left-2"), Left1 = new SlotId("left-1");

        /// <summary>
        /// Each part becomes Count copies of "eltatia." plus the short name, in the given order;
        /// ("knappe", 49) gives 49 equal ids.
        /// </summary>
        private static List<CardId> Deck(params (string Card, int Count)[] parts) =>
            parts.SelectMany(p => Enumerable.Repeat(new CardId("eltatia." + p.Card), p.Count)).ToList();

        private static GameEngine Game(List<CardId> deck1, List<CardId> deck2, ulong seed = 1)
        {
            RulesConfig rules = RulesConfig.Default;
            // The decks here repeat one card up to 49 times, so the copy limit is set to 50 before
            // the engine is created.
            rules.MaxCopiesPerCard = 50;
            return GameEngine.Create(Data.Cards, Data.Layout, rules, deck1, deck2, seed);
        }

        private static bool Is(GameEngine e, InstanceId card, string id) => e.State.Instance(card).CardId.Value == "eltatia." + id;

        /// <summary>
        /// Returns the first instance of that card in the player's hand, and throws when there is
        /// none.
        /// </summary>
        private static InstanceId InHand(GameEngine e, PlayerId p, string id) => e.State.Player(p).Hand.First(c => Is(e, c, id));

        /// <summary>During setup recruit, places the named card of a player on a slot.</summary>
        private static Func<PlayerId, Command, bool> SetupRecruits(GameEngine e, params (PlayerId Player, string Card, SlotId Slot)[] wanted) =>
            (p, c) => e.State.Step == Step.SetupRecruit && c is RecruitSoul r
                      && wanted.Any(w => w.Player == p && w.Slot == r.Slot && Is(e, r.Card, w.Card));

        [Fact]
        public void BattleDamageIsAtkMinusDefAndACapturedLeaderEndsTheGame()
        {
            GameEngine e = Game(Deck(("lichtkoenigin", 1), ("knappe", 49)), Deck(("schattenfuerst", 1), ("grabratte", 49)));
            GameState s = e.State;
            // Leaders alone; after the escalation (turn 4) every slot is proactive.
            Driver.Advance(e, g => g.State.Step == Step.Combat && g.State.TurnNumber == 5);
            PlayerId attacker = s.TurnPlayer;
            // Turn 5 belongs to player B, which makes B the attacking player here and the winner
            // checked later.
            Assert.Equal(s.PlayerB, attacker);
            InstanceId defender = s.Player(attacker.Opponent).Leader.Value;
            InstanceId striker = s.Player(attacker).Leader.Value;

            Assert.True(e.Submit(attacker, new DeclareAttack(Leader, TargetKind.Soul, Leader)).Accepted);
            // The first attack opens a window; declaring again while it is open is refused with
            // WindowOpen, not AlreadyAttacked.
            Assert.Equal(RejectionCode.WindowOpen, e.Submit(attacker, new DeclareAttack(Leader, TargetKind.Soul, Leader)).Rejection);
            Driver.Advance(e, g => g.State.Battle == null && g.State.Window == null);
            // 35 ATK against 10 DEF, or 30 against 5: 25 either way; a soul target deals no damage back.
            Assert.Equal(25, s.Instance(defender).Damage);
            Assert.Equal(0, s.Instance(striker).Damage);
            // Once the battle is over, the same player may not declare another attack this turn.
            Assert.Equal(RejectionCode.AlreadyAttacked, e.Submit(attacker, new DeclareAttack(Leader, TargetKind.Soul, Leader)).Rejection);

            // Both leaders attack every turn; player B strikes first and takes the other leader's HP to 0 on turn 9.
            List<GameEvent> events = Driver.Advance(e, g => g.State.IsGameOver, (p, c) => c is DeclareAttack);
            GameEnded end = Assert.IsType<GameEnded>(events.Last());
            Assert.Equal(attacker, end.Winner);
            Assert.Equal(EndReason.LeaderCaptured, end.Reason);
            Assert.Equal(9, s.TurnNumber);
            Assert.True(Hierarchy.IsCaptured(s.Instance(defender)));
            Assert.Contains(events, ev => ev is SoulCaptured c && c.Soul == defender);
            // Once the game has ended, the opponent's EndPhase is refused with GameOver.
            Assert.Equal(RejectionCode.GameOver, e.Submit(attacker.Opponent, new EndPhase()).Rejection);
        }

        [Fact]
        public void StaticEffectsKeywordsAndArmamentsChangeStatsAndAttackRules()
        {
            PlayerId light = PlayerId.P1, dark = PlayerId.P2;
            GameEngine e = Game(Deck(("lichtkoenigin", 1), ("torwaechter", 17), ("knappe", 16), ("lichtschwert", 16)),
                                Deck(("schattenfuerst", 1), ("gruftwaechter", 49)));
            GameState s = e.State;
            // Places light's torwaechter on left-2 and knappe on left-1, and dark's gruftwaechter
            // on left-2.
            var recruit = SetupRecruits(e, (light, "torwaechter", Left2), (light, "knappe", Left1), (dark, "gruftwaechter", Left2));
            // Stops at light's first combat step from turn 5 on, with the placements done.
            Driver.Advance(e, g => g.State.Step == Step.Combat && g.State.TurnNumber >= 5 && g.State.TurnPlayer == light, recruit);

            InstanceId guard = s.Player(light).SoulSlot(Left2).Soul.Value;
            InstanceId crypt = s.Player(dark).SoulSlot(Left2).Soul.Value;
            // Torwächter 20/10/40, Verstärkt +5/+5, the Königin's underlings +5 ATK; the Gruftwächter is unchanged.
            Assert.Equal(new StatLine(30, 15, 40), StatCalculator.Effective(s, guard));
            Assert.Equal(new StatLine(15, 15, 45), StatCalculator.Effective(s, crypt));
            // The Knappe beneath puts the Torwächter in the second line.
            Assert.Equal(RejectionCode.NotInFrontLine, e.Submit(light, new DeclareAttack(Left2, TargetKind.Soul, Left2)).Rejection);

            // The Gruftwächter may not attack at all.
            Driver.Advance(e, g => g.State.Step == Step.Combat && g.State.TurnPlayer == dark);
            // Dark's gruftwaechter is refused with Restricted, even though a target slot is named.
            Assert.Equal(RejectionCode.Restricted, e.Submit(dark, new DeclareAttack(Left2, TargetKind.Soul, Left1)).Rejection);

            // The Lichtschwert adds its 10 ATK and grants Fernkampf: the Torwächter attacks from the second line.
            Driver.Advance(e, g => g.State.Step == Step.Preparation && g.State.TurnPlayer == light);
            // The armament is equipped in the Preparation step; EndPhase then takes light to
            // combat, where the attack is declared.
            Assert.True(e.Submit(light, new EquipArmament(InHand(e, light, "lichtschwert"), Left2)).Accepted);
            Assert.Equal(new StatLine(40, 15, 40), StatCalculator.Effective(s, guard));
            Assert.True(e.Submit(light, new EndPhase()).Accepted);
            Assert.True(e.Submit(light, new DeclareAttack(Left2, TargetKind.Soul, Left2)).Accepted);
            Driver.Advance(e, g => g.State.Battle == null && g.State.Window == null);
            // With the sword, 40 ATK against the gruftwaechter's 15 DEF leaves 25 damage.
            Assert.Equal(25, s.Instance(crypt).Damage);
        }

        [Fact]
        public void OptionalTriggerIsOfferedInTheCascadeAndUsedByItsController()
        {
            PlayerId light = PlayerId.P1, dark = PlayerId.P2;
            GameEngine e = Game(Deck(("lichtkoenigin", 1), ("knappe", 49)), Deck(("schattenfuerst", 1), ("grabratte", 49)));
            GameState s = e.State;
            Driver.Advance(e, g => g.State.Step == Step.Combat && g.State.TurnNumber >= 5 && g.State.TurnPlayer == light);
            InstanceId queen = s.Player(light).Leader.Value, prince = s.Player(dark).Leader.Value;

            Assert.True(e.Submit(light, new DeclareAttack(Leader, TargetKind.Soul, Leader)).Accepted);
            bool offered = false;
            // The prefer callback checks that a UseTrigger is offered to dark during a Priority
            // decision and takes it; Advance keeps going until dark holds the turn.
            List<GameEvent> events = Driver.Advance(e, g => g.State.TurnPlayer == dark, (p, c) =>
            {
                if (!(c is UseTrigger)) return false;
                Assert.Equal(dark, p);
                Assert.Equal(DecisionKind.Priority, e.PendingDecision.Kind);
                // Assigning and returning true records the offer and makes Advance submit the
                // trigger.
                return offered = true;
            });
            // Without this check, an Advance that never saw the trigger would still pass.
            Assert.True(offered);
            // The Schattenfürst's Vergeltung: 10 damage back to the attacking Königin.
            Assert.Equal(25, s.Instance(prince).Damage);
            Assert.Equal(10, s.Instance(queen).Damage);
            Assert.Contains(events, ev => ev is EffectActivated a && a.Entry.Card == prince);
            Assert.Contains(events, ev => ev is StackEntryResolved r && r.Card == prince && r.Resolved);
        }

        [Fact]
        public void InstantTriggerAsksTheOpponentToDiscard()
        {
            GameEngine e = Game(Deck(("schattenfuerst", 1), ("irrlicht", 49)), Data.Decks[0].Cards.ToList());
            GameState s = e.State;
            // Stops when P1 is the player due to recruit in setup, so the irrlicht can be placed
            // at once.
            Driver.Advance(e, g => g.State.Step == Step.SetupRecruit && TurnRules.CurrentSetupRecruiter(g.State) == PlayerId.P1);
            int handBefore = s.Player(PlayerId.P2).Hand.Count;

            Assert.True(e.Submit(PlayerId.P1, new RecruitSoul(InHand(e, PlayerId.P1, "irrlicht"), Left2)).Accepted);
            // Recruiting the irrlicht leaves a ChooseCards decision waiting on P2 alone.
            PendingDecision d = e.PendingDecision;
            Assert.Equal(DecisionKind.ChooseCards, d.Kind);
            Assert.Equal(new[] { PlayerId.P2 }, d.Players);
            ulong hash = e.StateHash;
            // While the choice is open, P1 may not answer it and P2 may do nothing else; neither
            // refusal changes the hash.
            Assert.Equal(RejectionCode.NotYourChoice, e.Submit(PlayerId.P1, new MakeChoice(0)).Rejection);
            Assert.Equal(RejectionCode.ChoicePending, e.Submit(PlayerId.P2, new PassSetupRecruit()).Rejection);
            Assert.Equal(hash, e.StateHash);

            // MakeChoice(0) takes the first option, which the test expects to be the first card in
            // P2's hand.
            InstanceId first = s.Player(PlayerId.P2).Hand[0];
            SubmitResult r = e.Submit(PlayerId.P2, new MakeChoice(0));
            Assert.Contains(r.Events, ev => ev is CardDiscarded c && c.Card == first);
            Assert.Equal(handBefore - 1, s.Player(PlayerId.P2).Hand.Count);
            Assert.Contains(first, s.Player(PlayerId.P2).Elysium);
        }

        [Fact]
        public void AmbushSetOffInResponseNegatesTheEffectTargetingItsSoul()
        {
            PlayerId light = PlayerId.P1, dark = PlayerId.P2;
            GameEngine e = Game(Deck(("lichtkoenigin", 1), ("knappe", 25), ("gegenzauber", 24)),
                                Deck(("schattenfuerst", 1), ("schattenspaeher", 49)));
            GameState s = e.State;
            var recruit = SetupRecruits(e, (light, "knappe", Left2), (dark, "schattenspaeher", Left2));
            // Recruits both souls and lays one ambush under light's left-2 soul; this first
            // advance ends as soon as that slot holds one ambush.
            Driver.Advance(e, g => g.State.Player(light).SoulSlot(Left2).Ambushes.Count == 1,
                (p, c) => recruit(p, c) || c is LayAmbush l && l.Slot == Left2);
            Driver.Advance(e, g => g.State.Step == Step.Preparation && g.State.TurnNumber >= 5 && g.State.TurnPlayer == dark, recruit);
            InstanceId squire = s.Player(light).SoulSlot(Left2).Soul.Value;
            InstanceId scout = s.Player(dark).SoulSlot(Left2).Soul.Value;
            InstanceId ambush = s.Player(light).SoulSlot(Left2).Ambushes[0];
            // "dolch" is the schattenspaeher's activated effect, and its only target is light's
            // soul on left-2.
            var dagger = new ActivateEffect(scout, "dolch", new[] { new TargetRef(TargetSpecKind.Soul, light, Left2) });

            Assert.True(e.Submit(dark, dagger).Accepted);
            // Only light's SetOffAmbush is preferred, so the ambush answers the dolch while it is
            // on the stack; the advance ends with the stack empty and no window open.
            List<GameEvent> events = Driver.Advance(e, g => g.State.Stack.Count == 0 && g.State.Window == null,
                (p, c) => p == light && c is SetOffAmbush);
            Assert.Contains(events, ev => ev is AmbushSetOff a && a.Card == ambush);
            Assert.Contains(events, ev => ev is EffectNegated n && n.Card == scout);
            Assert.Equal(0, s.Instance(squire).Damage);
            Assert.Equal(0, s.Instance(scout).Damage);   // a negated effect's cost is not paid
            Assert.Contains(ambush, s.Player(light).Elysium);

            // Once per turn; unanswered, the same effect the next turn takes the Knappe's 10 HP and captures it.
            Assert.Equal(RejectionCode.LimitReached, e.Submit(dark, dagger).Rejection);
            int turn = s.TurnNumber;
            // Two turns later dark again stands in its Preparation step, and the once-per-turn
            // effect is accepted anew.
            Driver.Advance(e, g => g.State.Step == Step.Preparation && g.State.TurnNumber == turn + 2);
            Assert.True(e.Submit(dark, dagger).Accepted);
            // With no preference given, light only passes, so the effect resolves.
            Driver.Advance(e, g => g.State.Stack.Count == 0 && g.State.Window == null);
            Assert.True(Hierarchy.IsCaptured(s.Instance(squire)));
            // This time the cost is paid, which shows as 5 damage on the schattenspaeher itself.
            Assert.Equal(5, s.Instance(scout).Damage);
        }
    }
}
