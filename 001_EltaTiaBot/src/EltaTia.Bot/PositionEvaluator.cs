namespace EltaTia.Bot;

using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Views;

/// <summary>Hand-tuned leaf heuristic weights.</summary>
public sealed class EvalWeights
{
    /// <summary>
    /// Each access builds a fresh instance, so tuning one evaluator's weights never changes
    /// another's.
    /// </summary>
    public static EvalWeights Default => new();

    public double Win = 1_000_000;

    // Board
    public double LeaderHp = 4.0;           // per point of current HP (the win condition)
    public double LeaderAtk = 0.5;

    // Souls in play
    public double SoulBase = 30.0;
    public double SoulPerRank = 15.0;
    public double SoulAtk = 1.0;
    public double SoulDef = 1.5;
    public double SoulHp = 0.8;
    // Extra share of value for a proactive soul.
    public double ProactiveShare = 0.2;

    // Realms in play
    public double RealmBase = 25.0;
    public double RealmAtk = 0.5;
    public double RealmDef = 1.0;
    public double RealmHp = 0.5;

    // Hand & laid ambushes (cards are resources)
    public double HandCard = 14.0;
    public double LaidAmbush = 18.0;        // per face-down ambush, hidden ones included

    // Deck pile: every card counts, and each card missing below the
    // threshold costs extra; a decked-out side pays a growing penalty.
    public double DeckCard = 6.0;                                          // ordinary buffer
    public int LowDeckThreshold = 12;                                     // shoulder of the danger zone
    public double LowDeckCard = 15.0;                                     // per step inside it
    public double DeckedOutBase = 100.0;
    public double DeckedOutPerTurn = 150.0;

    // Threats: what the other side's attacks could do to front-line souls.
    public double ThreatShare = 0.35;       // share of a threatened soul's value
    public double LeaderThreat = 400.0;     // a lethal threat to the Leader
    public double LeaderExposed = 50.0;     // per front-line Leader
    // Discount on threats from the side that is not on turn.
    public double LaterThreatFactor = 0.35;
}

/// <summary>Deterministic leaf evaluator: no RNG. Called on determinized clones.</summary>
public sealed class PositionEvaluator
{
    private readonly EvalWeights _w;

    public PositionEvaluator(EvalWeights? weights = null) => _w = weights ?? EvalWeights.Default;

    public EvalWeights Weights => _w;

    public double Evaluate(GameEngine engine, PlayerId seat)
    {
        var s = engine.State;
        if (s.IsGameOver)
        {
            // Any winner other than seat scores as a full loss, which no heuristic total should
            // approach.
            return s.Winner == seat ? _w.Win : -_w.Win;
        }

        var view = engine.GetView(seat);
        var cards = s.Cards;
        var layout = s.Layout;
        // Both sides are scored by the same Side routine and subtracted, so the result is
        // symmetric between seats.
        double v = Side(view.Self, cards, layout) - Side(view.Opponent, cards, layout);

        // The opponent's pending draw moves a card from deck to hand: credit
        // them the difference.
        if (DrawPending(view, view.Opponent.Player) && view.Opponent.DeckCount > 0)
        {
            // One card moves from deck to hand: with the defaults the opponent gains 14 - 6 = 8.
            v -= _w.HandCard - _w.DeckCard;
        }

        // Threats against our front line count against us, threats against
        // theirs count for us.
        v -= Threats(view.Self, view.Opponent, cards, layout, s.Rules.DamageStep) * ThreatFactor(view, view.Opponent.Player);
        v += Threats(view.Opponent, view.Self, cards, layout, s.Rules.DamageStep) * ThreatFactor(view, view.Self.Player);

        return v;
    }

    // True when the player still has a draw to come: not before Upkeep or at
    // End, and either not their turn or their own Upkeep.
    private static bool DrawPending(PlayerView view, PlayerId player)
    {
        // This relies on the order of the Step enum: every step before EscalationChoice means no
        // draw is pending.
        if (view.Step < Step.EscalationChoice)
        {
            return false;
        }

        // Off turn the player always has a draw to come; the turn player has one only during
        // EscalationChoice itself.
        return view.TurnPlayer != player || view.Step == Step.EscalationChoice;
    }

    // Threats from the side on turn count in full; the other side's are
    // discounted.
    private double ThreatFactor(PlayerView view, PlayerId side) =>
        view.TurnPlayer == side ? 1.0 : _w.LaterThreatFactor;

    private double Side(PlayerSideView side, CardDatabase cards, BoardLayout layout)
    {
        double v = side.HandCount * _w.HandCard;

        foreach (var slot in side.SoulSlots)
        {
            if (slot.Soul is { FaceUp: true } soul)
            {
                double sv = SoulValue(soul, cards, leader: slot.Slot == layout.LeaderSlot);
                if (slot.Proactive)
                {
                    // With the default share a soul worth 100 counts as 120.
                    sv *= 1 + _w.ProactiveShare;   // the acting soul outranks the reserve
                }

                v += sv;
            }

            // Only face-down ambushes count; face-up ones add nothing.
            v += _w.LaidAmbush * (slot.HiddenAmbushCount + slot.Ambushes.Count(a => !a.FaceUp));
        }

        foreach (var slot in side.RealmSlots)
        {
            // A face-up realm without stats adds nothing.
            if (slot.Realm is { FaceUp: true, Stats: var realmStats } realm && realmStats is { } st)
            {
                v += _w.RealmBase + _w.RealmAtk * st.Atk + _w.RealmDef * st.Def + _w.RealmHp * (realm.CurrentHp ?? st.Hp);
            }
        }

        // Deck pile: every card is worth DeckCard, each card short of the
        // threshold costs LowDeckCard, and a decked-out side pays a penalty
        // that grows with the turns spent decked out.
        v += _w.DeckCard * side.DeckCount;
        if (side.DeckCount < _w.LowDeckThreshold)
        {
            // With a deck of 8: 6 * 8 - 15 * (12 - 8) = -12. An empty deck scores -180 before any
            // decked-out penalty.
            v -= _w.LowDeckCard * (_w.LowDeckThreshold - side.DeckCount);
        }

        if (side.DeckedOutTurns is { } turns)
        {
            // The base applies even at zero turns; two turns cost 100 + 150 * 2 = 400.
            v -= _w.DeckedOutBase + _w.DeckedOutPerTurn * turns;
        }

        return v;
    }

    /// <summary>Appraised worth of a face-up soul card: Rank plus stats; a Leader is valued by HP, attack and defence. Cards without stats value 0; unknown ids count rank 0.</summary>
    public double SoulValue(VisibleCard soul, CardDatabase cards, bool leader)
    {
        if (soul.Stats is not { } st)
        {
            return 0;
        }

        int hp = soul.CurrentHp ?? st.Hp;
        if (leader)
        {
            // A Leader ignores rank and SoulBase, and Def enters at weight 1.
            return _w.LeaderHp * hp + _w.LeaderAtk * st.Atk + st.Def;
        }

        // An unknown id still earns SoulBase plus its stat terms.
        int rank = cards.TryGet(soul.CardId, out var def) ? def.Rank : 0;
        return _w.SoulBase + _w.SoulPerRank * rank + _w.SoulAtk * st.Atk + _w.SoulDef * st.Def + _w.SoulHp * hp;
    }

    // The attacker's possible strikes against the defender's front line:
    // a strike is lethal when its step-rounded damage past DEF (ignored with
    // Precision) reaches the soul's HP.
    private double Threats(PlayerSideView defender, PlayerSideView attackerSide, CardDatabase cards, BoardLayout layout, int damageStep)
    {
        // Strike set: every face-up proactive soul that can attack, from the
        // front line or with Range.
        var strikes = new List<(int Atk, bool Precision)>();
        foreach (var slot in attackerSide.SoulSlots)
        {
            if (slot.Soul is { FaceUp: true, Stats: { } bst } s && slot.Proactive)
            {
                var keywords = s.Status?.Keywords ?? Array.Empty<string>();
                if (s.Status is { CannotAttack: true })
                {
                    continue;   // no attack path, no strike
                }

                // Keyword matches are exact and case-sensitive.
                if (slot.FrontLine || keywords.Contains("Range"))
                {
                    strikes.Add((bst.Atk, keywords.Contains("Precision")));
                }
            }
        }

        double v = 0;
        foreach (var slot in defender.SoulSlots)
        {
            if (slot.Soul is { FaceUp: true } s && slot.FrontLine)
            {
                if (s.Stats is { } st)
                {
                    bool isLeader = slot.Slot == layout.LeaderSlot;
                    if (isLeader)
                    {
                        // This is added for every face-up front-line Leader with stats, whether or
                        // not a strike is lethal.
                        v += _w.LeaderExposed;
                    }

                    int hp = s.CurrentHp ?? st.Hp;
                    int def = st.Def;
                    // Damage is clamped at 0 before rounding. Example: Atk 7 against Def 2 with
                    // step 2 gives 5, rounded to 4, which is lethal against HP 4. With Precision
                    // the strike deals 6.
                    bool lethal = strikes.Any(a => RoundDown(Math.Max(0, a.Atk - (a.Precision ? 0 : def)), damageStep) >= hp);

                    if (lethal)
                    {
                        // Non-Leader souls lose a share of their value, priced as if not Leader.
                        v += isLeader ? _w.LeaderThreat : _w.ThreatShare * SoulValue(s, cards, false);
                    }
                }
            }
        }

        return v;
    }

    // Rounds damage down to a multiple of the step.
    private static int RoundDown(int value, int step) => step > 1 ? value / step * step : value;
}
