/*
 * Projects the full GameState into a PlayerView for one viewer, withholding what that viewer may
 * not see. Build copies turn, decision, cascade, window, battle and trigger state directly and
 * hands each player's half to Side, which uses SoulSlot for each slot. Every card passes through
 * Card, which adds effective stats in slots and, for face-up slotted cards, a Status built from a
 * continuous-effects snapshot. Withheld data: the opponent's hand and mulligan picks (only counts
 * remain), their leader choice (only a flag), their face-down ambushes (only a count), a hidden
 * choice's options, and PlayerA until turn order is settled.
 */
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Effects;
using EltaTia.Core.Extensions;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Views;

internal static class ViewBuilder
{
    public static PlayerView Build(GameState s, PlayerId viewer)
    {
        // Stack and Cascade are both projected from s.Stack in the same order, so entry i in one
        // matches entry i in the other.
        var view = new PlayerView
        {
            Viewer = viewer,
            Step = s.Step,
            TurnNumber = s.TurnNumber,
            TurnPlayer = s.TurnPlayer,
            // Only once the turn order is settled (post-mulligan); before that
            // both players mulligan in parallel, so publishing the roll early
            // would tell a simultaneous mulligan who goes first.
            PlayerA = s.OrderDetermined ? s.PlayerA : null,
            Pending = DecisionRules.Compute(s),
            Winner = s.Winner,
            EndReason = s.EndReason,
            EscalationRankDue = TurnRules.EscalationRankDue(s),
            LastActionPlayer = s.LastActionPlayer,
            LastActionKind = s.LastActionKind,
            Self = Side(s, viewer, isViewer: true),
            Opponent = Side(s, viewer.Opponent, isViewer: false),
            Stack = s.Stack.Select(e => Card(s, e.Card)).ToList(),
            Cascade = s.Stack.Select(e =>
            {
                // EffectKey is null when the entry has no EffectId or the card data has no effect
                // under that id.
                var key = e.EffectId is not null && s.Cards.TryGetEffect(e.EffectId, out var d) ? d.Key : null;
                return new CascadeEntryView
                {
                    Card = Card(s, e.Card), Kind = e.Kind, Controller = e.Controller,
                    EffectId = e.EffectId, EffectKey = key, Targets = e.Targets.ToList(), Negated = e.Negated,
                };
            }).ToList(),
            Window = s.Window is null ? null : new WindowView
            {
                Kind = s.Window.Kind, Priority = s.Window.Priority,
                ConsecutivePasses = s.Window.ConsecutivePasses, ResponsesAdded = s.Window.ResponsesAdded,
            },
            Battle = s.Battle is null ? null : new BattleView
            {
                Attacker = s.Battle.Attacker, AttackerPlayer = s.Battle.AttackerPlayer, AttackerSlot = s.Battle.AttackerSlot,
                TargetKind = s.Battle.TargetKind, TargetPlayer = s.Battle.TargetPlayer, TargetSlot = s.Battle.TargetSlot, Target = s.Battle.Target,
                Stage = s.Battle.Stage, CountsAsAttack = s.Battle.CountsAsAttack, ViaEffect = s.Battle.ViaEffect,
            },
            PendingChoice = Choice(s, viewer),
            OfferedTriggers = s.OfferedTriggers.Select(t => new TriggerView
            {
                EffectId = t.EffectId, Carrier = t.Carrier, Controller = t.Controller, Usable = t.IsUsable(s),
            }).ToList(),
        };
        return view;
    }

    /// <summary>
    /// Kind, Player, Purpose and OptionCount are always public; only the options themselves can be
    /// withheld.
    /// </summary>
    private static ChoiceView? Choice(GameState s, PlayerId viewer)
    {
        var choice = s.PendingChoice;
        if (choice is null)
        {
            return null;
        }
        // A hidden choice keeps its options off the opponent's view; the
        // chooser still sees it in full.
        var chooser = !choice.Hidden || choice.Player == viewer;
        // OptionCards depends on every option of a ChooseCards choice carrying a card, because
        // Card! then reads .Value directly.
        return new ChoiceView
        {
            Kind = choice.Kind,
            Player = choice.Player,
            Purpose = choice.Purpose,
            OptionCount = choice.Options.Count,
            Options = chooser ? choice.Options : null,
            OptionCards = chooser && choice.Kind == ChoiceKind.ChooseCards
                ? choice.Options.Select(o => Card(s, o.Card!.Value)).ToList()
                : null,
        };
    }

    /// <summary>
    /// isViewer controls hand contents, leader identity and mulligan picks. Counts and flags,
    /// Elysium, Exile, the event slot and realm slots are filled the same way for both sides.
    /// </summary>
    private static PlayerSideView Side(GameState s, PlayerId p, bool isViewer)
    {
        var ps = s.Player(p);
        var side = new PlayerSideView
        {
            Player = p,
            DeckCount = ps.Deck.Count,
            HandCount = ps.Hand.Count,
            Hand = isViewer ? ps.Hand.Select(id => Card(s, id)).ToList() : new(),
            Elysium = ps.Elysium.Select(id => Card(s, id)).ToList(),
            Exile = ps.Exile.Select(id => Card(s, id)).ToList(),
            EventSlot = ps.EventSlot is null ? null : Card(s, ps.EventSlot.Value),
            SoulSlots = s.Layout.SoulSlots.Select(def => SoulSlot(s, p, def, isViewer)).ToList(),
            RealmSlots = s.Layout.RealmSlots.Select(def =>
            {
                // Each realm slot view takes its MaxRank from the layout and its card from the
                // player's state.
                var rs = ps.RealmSlot(def.Id);
                return new RealmSlotView
                {
                    Slot = def.Id, MaxRank = def.MaxRank,
                    Realm = rs.Realm is null ? null : Card(s, rs.Realm.Value),
                };
            }).ToList(),
            HasChosenLeader = ps.LeaderChoice is not null,
            LeaderChoice = isViewer && ps.LeaderChoice is not null ? Card(s, ps.LeaderChoice.Value) : null,
            HasSubmittedMulligan = ps.MulliganSubmitted,
            MulliganChoice = isViewer ? ps.MulliganChoice.Select(id => Card(s, id)).ToList() : new(),
            DeckedOutTurns = ps.DeckedOutTurns,
            EscalationDone = ps.EscalationDone,
            RecruitedThisTurn = ps.RecruitedThisTurn,
        };
        return side;
    }

    /// <summary>
    /// Ambushes the viewer owns, or that are face-up, are named. The rest are only counted: an
    /// opponent slot with one face-up and one face-down ambush gives one named card and
    /// HiddenAmbushCount 1.
    /// </summary>
    private static SoulSlotView SoulSlot(GameState s, PlayerId p, SoulSlotDefinition def, bool isViewer)
    {
        var ss = s.Player(p).SoulSlot(def.Id);
        // Ambushes stay face-down on the opponent's table (counted, not named);
        // the controller can see their own.
        var ambushes = new System.Collections.Generic.List<VisibleCard>();
        int hidden = 0;
        foreach (var a in ss.Ambushes)
        {
            if (isViewer || s.Instance(a).FaceUp)
            {
                ambushes.Add(Card(s, a));
            }
            else
            {
                hidden++;
            }
        }
        return new SoulSlotView
        {
            Slot = def.Id,
            MaxRank = def.MaxRank,
            Soul = ss.Soul is null ? null : Card(s, ss.Soul.Value),
            Armament = ss.Armament is null ? null : Card(s, ss.Armament.Value),
            Ambushes = ambushes,
            HiddenAmbushCount = hidden,
            Proactive = TurnRules.IsProactive(s, p, def.Id),
            FrontLine = Hierarchy.IsFrontLine(s, p, def.Id),
            SpotGrants = s.Grants
                .Where(g => g.Spot == def.Id && g.SpotPlayer == p && g.Target is null && g.IsLive(s))
                .Select(Grant).ToList(),
        };
    }

    /// <summary>
    /// The derived status of a face-up card in a slot: live modifier grants,
    /// keywords, points bonus, restrictions, and duplication negation.
    /// </summary>
    private static CardStatusView Status(GameState s, InstanceId id)
    {
        // A new snapshot is taken for each card's status. Keywords lists distinct, non-null
        // keyword names from that snapshot.
        var snap = ContinuousEffects.Snapshot(s);
        var keywords = snap.EffectsOf(id)
            .Select(c => c.KeywordName).Where(k => k is not null).Distinct().ToList();
        // Only live grants whose current recipient is this card are included.
        var grants = s.Grants.Where(g => g.IsLive(s) && g.Recipient(s) == id).Select(Grant).ToList();
        return new CardStatusView
        {
            Keywords = keywords,
            Bonus = snap.Bonus(id),
            CannotAttack = snap.CannotAttack(id),
            CannotRecruitUnderlings = snap.CannotRecruitUnderlings(id),
            Negated = snap.IsNegated(id),
            Grants = grants,
        };
    }

    /// <summary>
    /// OnSpot is true whenever the grant is tied to a slot, whether or not it also has a target.
    /// </summary>
    private static GrantView Grant(Grant g) => new()
    {
        Keyword = g.Keyword, Stats = g.Stats, CannotAttack = g.CannotAttack,
        CannotRecruitUnderlings = g.CannotRecruitUnderlings, Duration = g.Duration,
        ExpiresAfterTurn = g.ExpiresAfterTurn, OnSpot = g.Spot is not null,
        Controller = g.Controller,
    };

    /// <summary>
    /// Slotted cards show effective stats, while cards in other zones show printed stats. CurrentHp
    /// and Status are given only in slots, and Status only when the card is face-up. CardId and
    /// Stats are filled whether or not the card is face-up.
    /// </summary>
    private static VisibleCard Card(GameState s, InstanceId id)
    {
        var ci = s.Instance(id);
        var def = s.Cards.Get(ci.CardId);
        var inSlot = ci.Zone == Zone.SoulSlot || ci.Zone == Zone.RealmSlot;
        // Stats are exposed from the moment soul/realm is on the map, including
        // while face down.
        var stats = def.Stats is null ? null : (inSlot ? StatCalculator.Effective(s, id) : def.Stats);
        return new VisibleCard
        {
            Id = id,
            CardId = ci.CardId,
            Owner = ci.Owner,
            Controller = ci.Controller,
            Zone = ci.Zone,
            Slot = ci.Slot,
            FaceUp = ci.FaceUp,
            Damage = ci.Damage,
            Stats = stats,
            CurrentHp = inSlot && def.Stats is not null ? StatCalculator.CurrentHp(s, id) : null,
            Status = inSlot && ci.FaceUp ? Status(s, id) : null,
        };
    }
}
