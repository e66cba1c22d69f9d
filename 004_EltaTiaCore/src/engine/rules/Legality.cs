/*
 * Decides whether a player's command may be carried out now, returning a rejection code or null
 * when it may. Check refuses everything once the game is over, then runs CheckCore. CheckCore
 * handles EndMatch, Concede and any pending choice first, then picks one checker by the command's
 * runtime type. Only when those base rules pass are the optional restrictions asked, in list
 * order. The checkers share the RequireMainPhase, RequireHandCard, RequireActingSoul,
 * CheckFastTiming and IsKnownInstance helpers and each returns its first failing test, so the
 * order of tests decides which code a caller sees when several conditions fail at once.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Effects;
using EltaTia.Core.Extensions;

namespace EltaTia.Core.Rules
{
    /// <summary>
    /// How a command is checked before it is brought to Decide: is it legal
    /// and affordable right now (附則六, §6.1). Pure - this answers the same
    /// question the client and Decide ask, so no entry point ever offers a
    /// move the engine will then refuse.
    /// </summary>
    public static class Legality
    {
        /// <summary>
        /// Whether <paramref name="command"/> may be offered to
        /// <paramref name="player"/> now. Same rule class as Decide: a
        /// context-free command check (附則六, §6.1) - the base rules plus
        /// the card's own restriction (§8.6). null means decidable.
        /// </summary>
        public static RejectionCode? Check(
            GameState s,
            PlayerId player,
            Command command,
            IReadOnlyList<IActionRestriction>? restrictions = null)
        {
            // The game-over test runs before the null test, so a null command sent after the game
            // ends gets GameOver rather than UnknownCommand.
            if (s.IsGameOver)
            {
                return RejectionCode.GameOver;
            }
            if (command == null)
            {
                return RejectionCode.UnknownCommand;
            }
            // Restrictions are consulted only when the base rules pass. A null list skips them,
            // and an empty list ends in the same null result.
            RejectionCode? core = CheckCore(s, player, command);
            if (core != null || restrictions == null)
            {
                return core;
            }
            // The first restriction that returns a code wins, so the order of the list decides
            // which rejection is reported when several restrictions object.
            foreach (IActionRestriction r in restrictions)
            {
                RejectionCode? restricted = r.Check(s, player, command);
                if (restricted != null)
                {
                    return restricted;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether a face-down ambush laid by <paramref name="soul"/> is
        /// still in the ambush zone, laid after that soul arrived.
        /// </summary>
        public static bool ControlsLaidAmbush(GameState s, InstanceId soul)
        {
            // The strict timestamp comparison keeps only ambushes laid after the soul's own
            // timestamp. For example, with the soul at 10, an ambush laid at 12 counts and one
            // laid at 8 does not, nor does one that has been turned face up.
            return s.Instances.Any(
                i => i.Zone == Zone.Ambush
                    && !i.FaceUp
                    && i.LaidBy == soul
                    && i.Timestamp > s.Instance(soul).Timestamp);
        }

        /// <summary>
        /// The base command rules (附則二、三、六), with no card restrictions.
        /// </summary>
        private static RejectionCode? CheckCore(GameState s, PlayerId p, Command c)
        {
            // EndMatch is refused for every player before any state is read, so even during a
            // pending choice it gets ServerOnly rather than ChoicePending.
            if (c is EndMatch)
            {
                return RejectionCode.ServerOnly;
            }
            // Allowed in any state, including mid-choice: this is the way
            // out when no other command is legal.
            if (c is Concede)
            {
                return null;
            }
            // While a choice is pending, every command other than Concede and MakeChoice is
            // refused with ChoicePending, whoever sends it, so no step or turn rule below is
            // reached.
            Choice choice = s.PendingChoice;
            if (choice != null)
            {
                if (c is not MakeChoice pick)
                {
                    return RejectionCode.ChoicePending;
                }
                return CheckMakeChoice(choice, p, pick);
            }
            // A MakeChoice with nothing pending is caught here, before the type switch, which has
            // no arm for it.
            if (c is MakeChoice)
            {
                return RejectionCode.NoChoicePending;
            }
            // UseTrigger is routed before the switch and has no step test of its own; an open
            // window and priority are what govern it.
            if (c is UseTrigger trigger)
            {
                return CheckUseTrigger(s, p, trigger);
            }
            // Matching is on the command's runtime type; any type without an arm, Concede and
            // EndMatch aside, falls through to UnknownCommand.
            return c switch
            {
                ChooseLeader x => CheckChooseLeader(s, p, x),
                Mulligan x => CheckMulligan(s, p, x),
                MulliganPick x => CheckMulliganPick(s, p, x),
                MulliganDone => CheckMulliganDone(s, p),
                PassSetupRecruit => CheckSetupTurn(s, p),
                RecruitSoul x => CheckRecruit(s, p, x),
                ChooseProactiveSlot x => CheckProactiveSlot(s, p, x),
                CastEvent x => CheckCastEvent(s, p, x),
                ActivateEffect x => CheckActivateEffect(s, p, x),
                InvokeRealm x => CheckInvokeRealm(s, p, x),
                EquipArmament x => CheckEquip(s, p, x),
                LayAmbush x => CheckLayAmbush(s, p, x),
                SetOffAmbush x => CheckSetOffAmbush(s, p, x),
                DeclareAttack x => CheckDeclareAttack(s, p, x),
                PassPriority => CheckPassPriority(s, p),
                EndPhase => CheckEndPhase(s, p),
                _ => RejectionCode.UnknownCommand,
            };
        }

        /// <summary>
        /// A leader may be chosen only in LeaderSelection, once per player, from a card the player
        /// owns that is still in the deck and whose definition is marked as a leader.
        /// </summary>
        private static RejectionCode? CheckChooseLeader(GameState s, PlayerId p, ChooseLeader cmd)
        {
            if (s.Step != Step.LeaderSelection)
            {
                return RejectionCode.WrongStep;
            }
            if (s.Player(p).LeaderChoice != null)
            {
                return RejectionCode.AlreadySubmitted;
            }
            // The range check comes before s.Instance, so an id outside the instance list yields
            // UnknownCard instead of an out-of-range lookup.
            if (!IsKnownInstance(s, cmd.Card))
            {
                return RejectionCode.UnknownCard;
            }
            CardInstance card = s.Instance(cmd.Card);
            if (card.Owner != p || card.Zone != Zone.Deck)
            {
                return RejectionCode.NotInDeck;
            }
            if (!s.Cards.Get(card.CardId).IsLeader)
            {
                return RejectionCode.NotALeader;
            }
            return null;
        }

        /// <summary>
        /// Returns how many cards must go back during KeepSelection; for example, a draw count of 7
        /// and a keep count of 5 gives 2.
        /// </summary>
        private static int CardsToReturn(GameState s)
        {
            return s.Rules.Section2_3DrawCount - s.Rules.Section2_3KeepCount;
        }

        /// <summary>
        /// MulliganPick adds one card at a time to MulliganChoice. It is accepted in both the
        /// Mulligan and KeepSelection steps and is refused for good once the player has submitted.
        /// </summary>
        private static RejectionCode? CheckMulliganPick(GameState s, PlayerId p, MulliganPick cmd)
        {
            if (s.Step != Step.Mulligan && s.Step != Step.KeepSelection)
            {
                return RejectionCode.WrongStep;
            }
            PlayerState me = s.Player(p);
            if (me.MulliganSubmitted)
            {
                return RejectionCode.AlreadySubmitted;
            }
            if (!IsKnownInstance(s, cmd.Card))
            {
                return RejectionCode.UnknownCard;
            }
            if (!me.Hand.Contains(cmd.Card))
            {
                return RejectionCode.NotInHand;
            }
            if (me.MulliganChoice.Contains(cmd.Card))
            {
                return RejectionCode.DuplicateCard;
            }
            // The count cap applies only in KeepSelection. With 2 cards to return and 2 already
            // picked, a third pick gets WrongCardCount, while in the Mulligan step there is no
            // cap.
            if (s.Step == Step.KeepSelection
                && me.MulliganChoice.Count >= CardsToReturn(s))
            {
                return RejectionCode.WrongCardCount;
            }
            return null;
        }

        /// <summary>
        /// MulliganDone closes the sequence of picks. In KeepSelection the count must be exact, so
        /// with 2 to return and 1 picked it is refused, while in the Mulligan step any count, zero
        /// included, passes.
        /// </summary>
        private static RejectionCode? CheckMulliganDone(GameState s, PlayerId p)
        {
            if (s.Step != Step.Mulligan && s.Step != Step.KeepSelection)
            {
                return RejectionCode.WrongStep;
            }
            PlayerState me = s.Player(p);
            if (me.MulliganSubmitted)
            {
                return RejectionCode.AlreadySubmitted;
            }
            if (s.Step == Step.KeepSelection
                && me.MulliganChoice.Count != CardsToReturn(s))
            {
                return RejectionCode.WrongCardCount;
            }
            return null;
        }

        /// <summary>
        /// Mulligan submits the whole selection in one command, checking the same hand and
        /// duplicate rules that MulliganPick applies card by card.
        /// </summary>
        private static RejectionCode? CheckMulligan(GameState s, PlayerId p, Mulligan cmd)
        {
            if (s.Step != Step.Mulligan && s.Step != Step.KeepSelection)
            {
                return RejectionCode.WrongStep;
            }
            PlayerState me = s.Player(p);
            if (me.MulliganSubmitted)
            {
                return RejectionCode.AlreadySubmitted;
            }
            if (cmd.Cards == null)
            {
                return RejectionCode.InvalidCardSelection;
            }
            // Each card is checked in list order and the first failure decides the code. For
            // example, the list {a, b, a} fails on its third entry with DuplicateCard, even if a
            // later entry is not in the hand.
            var seen = new HashSet<InstanceId>();
            foreach (InstanceId card in cmd.Cards)
            {
                if (!seen.Add(card))
                {
                    return RejectionCode.DuplicateCard;
                }
                if (!IsKnownInstance(s, card))
                {
                    return RejectionCode.UnknownCard;
                }
                if (!me.Hand.Contains(card))
                {
                    return RejectionCode.NotInHand;
                }
            }
            // This is the same difference CardsToReturn computes. In the Mulligan step an empty
            // list passes.
            if (s.Step == Step.KeepSelection
                && cmd.Cards.Count != s.Rules.Section2_3DrawCount - s.Rules.Section2_3KeepCount)
            {
                return RejectionCode.WrongCardCount;
            }
            return null;
        }

        /// <summary>
        /// Option is a zero-based index into the choice's options, so with 3 options only 0, 1 and
        /// 2 pass and both -1 and 3 give InvalidSelection. Ownership is tested first, so another
        /// player's answer gets NotYourChoice whatever its index.
        /// </summary>
        private static RejectionCode? CheckMakeChoice(Choice choice, PlayerId p, MakeChoice cmd)
        {
            if (choice.Player != p)
            {
                return RejectionCode.NotYourChoice;
            }
            if (cmd.Option < 0 || cmd.Option >= choice.Options.Count)
            {
                return RejectionCode.InvalidSelection;
            }
            return null;
        }

        /// <summary>
        /// The index selects from s.OfferedTriggers; an open window in which the player holds
        /// priority is required before the index is even looked at.
        /// </summary>
        private static RejectionCode? CheckUseTrigger(GameState s, PlayerId p, UseTrigger cmd)
        {
            if (s.Window == null)
            {
                return RejectionCode.NoWindow;
            }
            if (s.Window.Priority != p)
            {
                return RejectionCode.NoPriority;
            }
            if (cmd.Index < 0 || cmd.Index >= s.OfferedTriggers.Count)
            {
                return RejectionCode.TriggerNotAvailable;
            }
            PendingTrigger pending = s.OfferedTriggers[cmd.Index];
            // An offered trigger is usable only by its controller, while its
            // carrier is still active and the trigger itself is usable.
            if (pending.Controller != p
                || !pending.CarrierStillActive(s)
                || !pending.IsUsable(s))
            {
                return RejectionCode.TriggerNotAvailable;
            }
            // The limit is tested only after availability, so a trigger that is both unavailable
            // and at its limit reports TriggerNotAvailable.
            if (Activation.LimitReached(s, pending))
            {
                return RejectionCode.LimitReached;
            }
            // The chosen targets are validated against the trigger's effect definition in the
            // trigger's own context.
            if (!TargetRules.AreValid(s, pending.ToContext(),
                s.Cards.Effect(pending.EffectId), cmd.Targets))
            {
                return RejectionCode.InvalidTargets;
            }
            return null;
        }

        /// <summary>
        /// Serves both PassSetupRecruit and recruiting during SetupRecruit. Only the player
        /// TurnRules names as the current setup recruiter may act, and only while no window is
        /// open.
        /// </summary>
        private static RejectionCode? CheckSetupTurn(GameState s, PlayerId p)
        {
            if (s.Step != Step.SetupRecruit)
            {
                return RejectionCode.WrongStep;
            }
            if (s.Window != null)
            {
                return RejectionCode.WindowOpen;
            }
            if (TurnRules.CurrentSetupRecruiter(s) != p)
            {
                return RejectionCode.NotYourTurn;
            }
            return null;
        }

        private static RejectionCode? CheckRecruit(GameState s, PlayerId p, RecruitSoul cmd)
        {
            // During setup, the turn comes from the setup recruiting order and RecruitedThisTurn
            // is not consulted. At any other time recruiting needs the player's own Preparation
            // step and is limited to once per turn.
            if (s.Step == Step.SetupRecruit)
            {
                RejectionCode? turn = CheckSetupTurn(s, p);
                if (turn != null)
                {
                    return turn;
                }
            }
            else
            {
                RejectionCode? phase = RequireMainPhase(s, p, Step.Preparation);
                if (phase != null)
                {
                    return phase;
                }
                if (s.Player(p).RecruitedThisTurn)
                {
                    return RejectionCode.AlreadyRecruitedThisTurn;
                }
            }
            RejectionCode? hand = RequireHandCard(s, p, cmd.Card, CardType.Soul, out CardDefinition def);
            if (hand != null)
            {
                return hand;
            }
            // Placement is settled by Hierarchy.CanRecruitTo using the Soul's rank, and its
            // result, null included, is returned unchanged.
            return Hierarchy.CanRecruitTo(s, p, cmd.Slot, def.Rank);
        }

        /// <summary>
        /// Only the turn player in EscalationChoice may choose. When no escalation rank is due,
        /// every slot is refused as InvalidSlot; otherwise the slot must be among the candidates
        /// for that rank.
        /// </summary>
        private static RejectionCode? CheckProactiveSlot(GameState s, PlayerId p, ChooseProactiveSlot cmd)
        {
            if (s.Step != Step.EscalationChoice)
            {
                return RejectionCode.WrongStep;
            }
            if (p != s.TurnPlayer)
            {
                return RejectionCode.NotYourTurn;
            }
            int? due = TurnRules.EscalationRankDue(s);
            if (due == null || !TurnRules.EscalationCandidates(s, due.Value).Contains(cmd.Slot))
            {
                return RejectionCode.InvalidSlot;
            }
            return null;
        }

        /// <summary>
        /// Casting needs the player's own Preparation step, an Event card in hand, an empty event
        /// slot, and a proactive caster in the front line whose slot admits the card's rank.
        /// </summary>
        private static RejectionCode? CheckCastEvent(GameState s, PlayerId p, CastEvent cmd)
        {
            RejectionCode? phase = RequireMainPhase(s, p, Step.Preparation);
            if (phase != null)
            {
                return phase;
            }
            RejectionCode? hand = RequireHandCard(s, p, cmd.Card, CardType.Event, out CardDefinition def);
            if (hand != null)
            {
                return hand;
            }
            // Each player has a single event slot, and casting is refused while it holds anything.
            if (s.Player(p).EventSlot != null)
            {
                return RejectionCode.EventSlotOccupied;
            }
            RejectionCode? acting = RequireActingSoul(s, p, cmd.CasterSlot);
            if (acting != null)
            {
                return acting;
            }
            if (!Hierarchy.IsFrontLine(s, p, cmd.CasterSlot))
            {
                return RejectionCode.NotInFrontLine;
            }
            // The caster slot's MaxRank must be at least the event's rank; with a MaxRank of 2 a
            // rank 3 event is refused and a rank 2 event is allowed.
            if (s.Layout.GetSoulSlot(cmd.CasterSlot).MaxRank < def.Rank)
            {
                return RejectionCode.RankTooHigh;
            }
            // The card's carried effect, if any: conditions then targets.
            // A card with no effect admits no targets at all - handing back
            // some would be a hidden choice the card never makes.
            EffectDefinition effect = Activation.CardEffect(def);
            if (effect == null)
            {
                if (cmd.Targets != null && cmd.Targets.Count != 0)
                {
                    return RejectionCode.InvalidTargets;
                }
                return null;
            }
            // This relies on RequireActingSoul having passed for this slot above, and takes the
            // caster soul as the effect's self.
            InstanceId caster = s.Player(p).SoulSlot(cmd.CasterSlot).Soul!.Value;
            return Activation.CheckRequirements(
                s,
                effect,
                Activation.ForEvent(effect, p, cmd.Card, caster, null),
                caster,
                cmd.Targets);
        }

        /// <summary>
        /// Activation requires a known card controlled by the player that is active on the field
        /// and carries an activated effect under the given key. Timing, proactive state, use limits
        /// and requirements follow, in that order.
        /// </summary>
        private static RejectionCode? CheckActivateEffect(GameState s, PlayerId p, ActivateEffect cmd)
        {
            if (!IsKnownInstance(s, cmd.Source))
            {
                return RejectionCode.UnknownCard;
            }
            CardInstance card = s.Instance(cmd.Source);
            // Controller, not owner, is compared, so a card taken over by the opponent is theirs
            // to activate.
            if (card.Controller != p)
            {
                return RejectionCode.NotYourCard;
            }
            if (!Hierarchy.IsActiveOnField(card))
            {
                return RejectionCode.NoActiveSoul;
            }
            // A null result means the card has no activated effect under that key.
            CarriedEffect carried = Activation.FindActivated(s, cmd.Source, cmd.EffectKey);
            if (carried == null)
            {
                return RejectionCode.UnknownEffect;
            }
            EffectDefinition effect = carried.Effect;
            // A fast effect needs fast timing; any other effect is used only
            // in its controller's own Preparation step with no window open.
            RejectionCode? timing = effect.Fast ? CheckFastTiming(s, p)
                : s.Window != null ? RejectionCode.NotFastTiming
                : RequireMainPhase(s, p, Step.Preparation);
            if (timing != null)
            {
                return timing;
            }
            // Only a card in a soul slot must be the proactive one; cards in any other zone skip
            // this test.
            if (card.Zone == Zone.SoulSlot)
            {
                // A Soul may use its own effects only while it is the
                // proactive Soul on its Slot (§8.6).
                if (!TurnRules.IsProactive(s, p, card.Slot!.Value))
                {
                    return RejectionCode.NotProactive;
                }
            }
            if (Activation.LimitReached(s, cmd.Source, effect))
            {
                return RejectionCode.LimitReached;
            }
            // The source counts as self only while it sits in a soul slot; anywhere else
            // requirements are checked with no self.
            InstanceId? self = card.Zone == Zone.SoulSlot ? cmd.Source : null;
            return Activation.CheckRequirements(
                s,
                effect,
                Activation.ForCarried(s, carried, p, null),
                self,
                cmd.Targets);
        }

        /// <summary>
        /// Fast timing: with a window open, the player must hold priority.
        /// With no window open, only the turn player may act, in their own
        /// Preparation or Combat step, and not while a Battle is under way.
        /// </summary>
        private static RejectionCode? CheckFastTiming(GameState s, PlayerId p)
        {
            // With a window open, priority alone decides, whatever the step, turn or battle. So
            // the non-turn player may act here only inside a window.
            if (s.Window != null)
            {
                if (s.Window.Priority != p)
                {
                    return RejectionCode.NoPriority;
                }
                return null;
            }
            if (p != s.TurnPlayer)
            {
                return RejectionCode.NotRespondable;
            }
            if (s.Step != Step.Preparation && s.Step != Step.Combat)
            {
                return RejectionCode.WrongStep;
            }
            if (s.Battle != null)
            {
                return RejectionCode.BattleInProgress;
            }
            return null;
        }

        /// <summary>
        /// Invoking a Realm needs the player's own Preparation step, a Realm card in hand, a known
        /// realm slot that is empty, and a rank the slot admits.
        /// </summary>
        private static RejectionCode? CheckInvokeRealm(GameState s, PlayerId p, InvokeRealm cmd)
        {
            RejectionCode? phase = RequireMainPhase(s, p, Step.Preparation);
            if (phase != null)
            {
                return phase;
            }
            RejectionCode? hand = RequireHandCard(s, p, cmd.Card, CardType.Realm, out CardDefinition def);
            if (hand != null)
            {
                return hand;
            }
            if (!s.Layout.IsRealmSlot(cmd.RealmSlot))
            {
                return RejectionCode.UnknownSlot;
            }
            if (s.Player(p).RealmSlot(cmd.RealmSlot).Realm != null)
            {
                return RejectionCode.SlotOccupied;
            }
            // Equal rank is allowed; only a card rank above the slot's MaxRank is refused.
            if (def.Rank > s.Layout.GetRealmSlot(cmd.RealmSlot).MaxRank)
            {
                return RejectionCode.RankTooHigh;
            }
            return null;
        }

        /// <summary>
        /// Equipping needs a proactive soul on the slot, and each soul slot holds at most one
        /// armament, so an occupied armament position gives ArmamentLimit.
        /// </summary>
        private static RejectionCode? CheckEquip(GameState s, PlayerId p, EquipArmament cmd)
        {
            RejectionCode? phase = RequireMainPhase(s, p, Step.Preparation);
            if (phase != null)
            {
                return phase;
            }
            RejectionCode? hand = RequireHandCard(s, p, cmd.Card, CardType.Armament, out CardDefinition def);
            if (hand != null)
            {
                return hand;
            }
            RejectionCode? acting = RequireActingSoul(s, p, cmd.Slot);
            if (acting != null)
            {
                return acting;
            }
            if (s.Player(p).SoulSlot(cmd.Slot).Armament != null)
            {
                return RejectionCode.ArmamentLimit;
            }
            if (def.Rank > s.Layout.GetSoulSlot(cmd.Slot).MaxRank)
            {
                return RejectionCode.RankTooHigh;
            }
            return null;
        }

        /// <summary>
        /// Unlike the other card plays, laying an ambush belongs to the Emplacement step, not
        /// Preparation. Its rank is checked against the soul slot it is laid at.
        /// </summary>
        private static RejectionCode? CheckLayAmbush(GameState s, PlayerId p, LayAmbush cmd)
        {
            RejectionCode? phase = RequireMainPhase(s, p, Step.Emplacement);
            if (phase != null)
            {
                return phase;
            }
            RejectionCode? hand = RequireHandCard(
                s, p, cmd.Card, CardType.Ambush, out CardDefinition def);
            if (hand != null)
            {
                return hand;
            }
            RejectionCode? soul = RequireActingSoul(s, p, cmd.Slot);
            if (soul != null)
            {
                return soul;
            }
            if (def.Rank > s.Layout.GetSoulSlot(cmd.Slot).MaxRank)
            {
                return RejectionCode.RankTooHigh;
            }
            // One face-down ambush per soul at a time.
            if (ControlsLaidAmbush(s, s.Player(p).SoulSlot(cmd.Slot).Soul!.Value))
            {
                return RejectionCode.AmbushLimit;
            }
            return null;
        }

        /// <summary>
        /// Setting off an ambush has no fixed step. Its position tests run before CheckFastTiming,
        /// so a misplaced ambush reports where it is wrong even when the timing would also fail.
        /// </summary>
        private static RejectionCode? CheckSetOffAmbush(GameState s, PlayerId p, SetOffAmbush cmd)
        {
            if (!s.Layout.IsSoulSlot(cmd.Slot))
            {
                return RejectionCode.UnknownSlot;
            }
            if (!s.Player(p).SoulSlot(cmd.Slot).Ambushes.Contains(cmd.Ambush))
            {
                return RejectionCode.NotAnAmbushHere;
            }
            // A face-up ambush has already been set off and cannot be set off again.
            if (s.Instance(cmd.Ambush).FaceUp)
            {
                return RejectionCode.AmbushAlreadySetOff;
            }
            if (!Hierarchy.HasActiveSoul(s, p, cmd.Slot))
            {
                return RejectionCode.NoActiveSoul;
            }
            // An Ambush is only in play while its soul is the front-line
            // soul at its slot.
            if (!Hierarchy.IsFrontLine(s, p, cmd.Slot))
            {
                return RejectionCode.NotInFrontLine;
            }
            RejectionCode? window = CheckFastTiming(s, p);
            if (window != null)
            {
                return window;
            }
            // As with events, an ambush with no carried effect accepts no targets and is otherwise
            // legal at this point.
            EffectDefinition effect = Activation.CardEffect(s.Definition(cmd.Ambush));
            if (effect == null)
            {
                if (cmd.Targets != null && cmd.Targets.Count != 0)
                {
                    return RejectionCode.InvalidTargets;
                }
                return null;
            }
            InstanceId self = s.Player(p).SoulSlot(cmd.Slot).Soul!.Value;
            // An ambush that answers being targeted may be set off only
            // while the top stack entry targets its soul.
            if (effect.Trigger == TriggerEvent.SelfTargetedByEffect
                && !TopEntryTargets(s, self))
            {
                return RejectionCode.NotRespondable;
            }
            return Activation.CheckRequirements(
                s,
                effect,
                Activation.ForAmbush(s, effect, p, cmd.Ambush, self, null),
                self,
                cmd.Targets);
        }

        /// <summary>
        /// Only the top stack entry, the last element, is inspected, and only while a window is
        /// open. An entry without a context never counts as targeting.
        /// </summary>
        private static bool TopEntryTargets(GameState s, InstanceId card)
        {
            if (s.Window == null || s.Stack.Count == 0)
            {
                return false;
            }
            StackEntry entry = s.Stack[s.Stack.Count - 1];
            if (entry.Context == null)
            {
                return false;
            }
            // The context carries only the entry's controller and its target map, which is enough
            // to resolve named targets to instances.
            var c = new EvalContext(
                s,
                entry.Controller,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                entry.Context.TargetMap());
            // The loop stops at the shorter of Targets and TargetNames, so lists of different
            // lengths are never read past their ends.
            for (int i = 0;
                i < entry.Targets.Count && i < entry.TargetNames.Count;
                i++)
            {
                // SoulSpot targets are skipped because they name a spot; the others are resolved
                // to an instance and compared with the card.
                if (entry.Targets[i].Kind != TargetSpecKind.SoulSpot
                    && Evaluator.ResolveTarget(c,
                        entry.TargetNames[i],
                        soulOnSpot: false) == card)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An attack needs the player's own Combat step, a Soul or Realm target kind, and a
        /// proactive attacker on an attack line. Recruit timing, restrictions and the attack limit
        /// come next, and finally a legal target on the opponent's side.
        /// </summary>
        private static RejectionCode? CheckDeclareAttack(GameState s, PlayerId p, DeclareAttack cmd)
        {
            RejectionCode? phase = RequireMainPhase(s, p, Step.Combat);
            if (phase != null)
            {
                return phase;
            }
            if (cmd.TargetKind != TargetKind.Soul && cmd.TargetKind != TargetKind.Realm)
            {
                return RejectionCode.InvalidTarget;
            }
            RejectionCode? acting = RequireActingSoul(s, p, cmd.AttackerSlot);
            if (acting != null)
            {
                return acting;
            }
            InstanceId attacker = s.Player(p).SoulSlot(cmd.AttackerSlot).Soul!.Value;
            // Continuous modifiers go through the snapshot - reading the
            // card directly would ask this card one question and the rest
            // of the game another.
            ContinuousSnapshot snap = ContinuousEffects.Snapshot(s);
            if (!IsAttackLine(s, p, cmd.AttackerSlot, snap.CanAttackFromSecondLine(attacker)))
            {
                return RejectionCode.NotInFrontLine;
            }
            CardInstance att = s.Instance(attacker);
            // A soul must have been recruited on an earlier turn. One recruited on turn 4 may
            // attack on turn 5 but not on turn 4, and one with no recruit turn recorded may never
            // attack.
            if (att.RecruitedOnTurn == null || att.RecruitedOnTurn.Value >= s.TurnNumber)
            {
                return RejectionCode.CannotAttackYet;
            }
            if (snap.CannotAttack(attacker))
            {
                return RejectionCode.Restricted;
            }
            // The snapshot turns the base AttacksPerCombat into this soul's limit. With a limit of
            // 1 and one attack already declared this combat, another is refused.
            if (att.AttacksDeclaredThisCombat
                >= snap.AttackLimit(attacker, s.Rules.AttacksPerCombat))
            {
                return RejectionCode.AlreadyAttacked;
            }
            PlayerId defender = p.Opponent;
            if (cmd.TargetKind == TargetKind.Soul)
            {
                if (!s.Layout.IsSoulSlot(cmd.TargetSlot))
                {
                    return RejectionCode.UnknownSlot;
                }
                // Only a front-line soul of the defender may be targeted.
                if (!Hierarchy.IsFrontLine(s, defender, cmd.TargetSlot))
                {
                    return RejectionCode.InvalidTarget;
                }
                // A soul covered by a TAUNT cannot be chosen as the target.
                if (snap.IsTauntProtected(s, s.Player(defender).SoulSlot(cmd.TargetSlot).Soul!.Value))
                {
                    return RejectionCode.InvalidTarget;
                }
            }
            else
            {
                if (!s.Layout.IsRealmSlot(cmd.TargetSlot))
                {
                    return RejectionCode.UnknownSlot;
                }
                // A realm can be attacked only while it is there face up.
                InstanceId? realm = s.Player(defender).RealmSlot(cmd.TargetSlot).Realm;
                // An empty realm slot and a face-down realm are both refused with InvalidTarget.
                if (realm == null || !s.Instance(realm.Value).FaceUp)
                {
                    return RejectionCode.InvalidTarget;
                }
            }
            return null;
        }

        internal static bool IsAttackLine(
            GameState s,
            PlayerId p,
            SlotId slot,
            bool secondLineAllowed)
        {
            return Hierarchy.HasActiveSoul(s, p, slot)
                && Hierarchy.Line(s, p, slot)
                    <= (secondLineAllowed ? 2 : 1);
        }

        /// <summary>
        /// Passing is possible only inside a window, and only for the player holding priority.
        /// </summary>
        private static RejectionCode? CheckPassPriority(GameState s, PlayerId p)
        {
            if (s.Window == null)
            {
                return RejectionCode.NoWindow;
            }
            if (s.Window.Priority != p)
            {
                return RejectionCode.NoPriority;
            }
            return null;
        }

        /// <summary>
        /// Ending a phase is allowed in any of the three main steps, but only for the turn player
        /// with no window open and no battle under way.
        /// </summary>
        private static RejectionCode? CheckEndPhase(GameState s, PlayerId p)
        {
            if (s.Step != Step.Preparation && s.Step != Step.Combat && s.Step != Step.Emplacement)
            {
                return RejectionCode.WrongStep;
            }
            if (p != s.TurnPlayer)
            {
                return RejectionCode.NotYourTurn;
            }
            if (s.Window != null)
            {
                return RejectionCode.WindowOpen;
            }
            if (s.Battle != null)
            {
                return RejectionCode.BattleInProgress;
            }
            return null;
        }

        /// <summary>
        /// The tests run in this order: step, turn player, open window, battle. For example, the
        /// non-turn player in the wrong step gets WrongStep rather than NotYourTurn.
        /// </summary>
        private static RejectionCode? RequireMainPhase(GameState s, PlayerId p, Step step)
        {
            if (s.Step != step)
            {
                return RejectionCode.WrongStep;
            }
            if (p != s.TurnPlayer)
            {
                return RejectionCode.NotYourTurn;
            }
            if (s.Window != null)
            {
                return RejectionCode.WindowOpen;
            }
            if (s.Battle != null)
            {
                return RejectionCode.BattleInProgress;
            }
            return null;
        }

        /// <summary>
        /// def is set to null first to satisfy the out parameter; callers read it only when this
        /// returns null, and by then it holds the card's definition.
        /// </summary>
        private static RejectionCode? RequireHandCard(
            GameState s, PlayerId p, InstanceId id, CardType type, out CardDefinition def)
        {
            def = null!;
            if (!IsKnownInstance(s, id))
            {
                return RejectionCode.UnknownCard;
            }
            if (!s.Player(p).Hand.Contains(id))
            {
                return RejectionCode.NotInHand;
            }
            def = s.Definition(id);
            if (def.Type != type)
            {
                return RejectionCode.WrongCardType;
            }
            return null;
        }

        /// <summary>
        /// An acting soul needs a known soul slot, an active soul on it for this player, and that
        /// soul being the proactive one there, tested in that order.
        /// </summary>
        private static RejectionCode? RequireActingSoul(GameState s, PlayerId p, SlotId slot)
        {
            if (!s.Layout.IsSoulSlot(slot))
            {
                return RejectionCode.UnknownSlot;
            }
            if (!Hierarchy.HasActiveSoul(s, p, slot))
            {
                return RejectionCode.NoActiveSoul;
            }
            if (!TurnRules.IsProactive(s, p, slot))
            {
                return RejectionCode.NotProactive;
            }
            return null;
        }

        /// <summary>
        /// Instance ids are treated as indexes into s.Instances, so with 10 instances only ids 0 to
        /// 9 are known, while 10 and any negative id are not.
        /// </summary>
        private static bool IsKnownInstance(GameState s, InstanceId id)
        {
            return id.Value >= 0 && id.Value < s.Instances.Count;
        }
    }
}
