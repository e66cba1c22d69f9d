/*
 * Picks the bot's pre-game moves: the leader with the highest stat score, and which hand cards to
 * send back in the mulligan. Each hand card gets a keep value from its type, its rank and the
 * makeup of the hand. Those values are sorted ascending, so the least wanted cards are picked
 * first. Mulligan reads the seat's current view to skip cards already chosen. When nothing fits,
 * it falls back to Done or to the first legal command.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Rules;
using EltaTia.Core.Views;

namespace EltaTia.Bot;

/// <summary>
/// Deterministic setup heuristics (ChooseLeader, KeepValue, Mulligan). They apply at every level.
/// </summary>
internal static class SetupPolicy
{
    public const int MaxMulligan = 3;

    /// <summary>
    /// Weights defence by 1.5 and HP by 0.8 against attack at 1; e.g. Atk 2, Def 2, HP 5 scores 2 +
    /// 3 + 4 = 9. A card without stats scores 0.
    /// </summary>
    public static double CardValue(CardDefinition def)
        => def.Stats is { } s ? s.Atk + 1.5 * s.Def + 0.8 * s.Hp : 0;

    public static Command? ChooseLeader(GameEngine engine, IReadOnlyList<Command> legal)
    {
        Command? best = null; double bv = double.NegativeInfinity;
        foreach (var cl in legal.OfType<ChooseLeader>())
        {
            var def = engine.State.Definition(cl.Card);
            var v = CardValue(def);
            if (v > bv) { best = cl; bv = v; }
        }
        // With no ChooseLeader among the legal commands, this falls back to the first command, so
        // legal must be non-empty.
        return best ?? legal[0];
    }

    /// <summary>
    /// Higher means more worth keeping. Souls of rank 0, 1 and 2 score 10, 9 and 6, and any other
    /// rank scores 3. A non-soul scores 2 if the hand holds fewer than three souls, 3 once two
    /// non-souls came before it, and otherwise 5.
    /// </summary>
    public static int KeepValue(CardDefinition def, int soulsInHand, int nonSoulsBefore)
    {
        if (def.Type == CardType.Soul)
        {
            return def.Rank switch { 0 => 10, 1 => 9, 2 => 6, _ => 3 };
        }
        if (soulsInHand < 3) return 2;
        if (nonSoulsBefore >= 2) return 3;
        return 5;
    }

    public static List<(InstanceId Card, int Value)> KeepValues(GameEngine engine, PlayerSideView self)
    {
        var hand = self.Hand
            .Select(c => (c.Id, Def: engine.State.Cards.Get(c.CardId)))
            .ToList();
        var souls = hand.Count(d => d.Def.Type == CardType.Soul);
        // Counts non-souls seen earlier in hand order, so with enough souls the third and later
        // non-souls drop from 5 to 3.
        var prevNonSouls = 0;
        var values = new List<(InstanceId, int)>();
        foreach (var (id, def) in hand)
        {
            values.Add((id, KeepValue(def, souls, prevNonSouls)));
            if (def.Type != CardType.Soul) prevNonSouls++;
        }
        return values;
    }

    public static Command? Mulligan(
        GameEngine engine,
        PlayerId seat,
        IReadOnlyList<Command> legal,
        bool keepSelection,
        bool enabled)
    {
        var done = legal.OfType<MulliganDone>().FirstOrDefault();
        var picks = legal.OfType<MulliganPick>().ToList();
        // When the bot is disabled, keep the selection exactly: tap Done without clearing it.
        if (!keepSelection && (!enabled || picks.Count == 0))
        {
            return done ?? legal[0];
        }

        var view = engine.GetView(seat);
        var self = view.Self;
        var chosen = new HashSet<InstanceId>(self.MulliganChoice.Select(c => c.Id));
        var keepValues = KeepValues(engine, self)
            .Where(x => !chosen.Contains(x.Card))
            .OrderBy(x => x.Value)
            .ToList();

        // To keep a selection, finish with Done if it is offered; otherwise pick the lowest-valued
        // unchosen card that is a legal pick.
        if (keepSelection)
        {
            if (done is not null) return done;
            foreach (var (card, _) in keepValues)
            {
                if (picks.FirstOrDefault(p => p.Card == card) is { } pick) return pick;
            }
            return legal[0];
        }

        // Stops at MaxMulligan chosen cards. Only cards valued at most 3 are picked: souls of rank
        // 3 or higher, non-souls in a soul-poor hand (2), and the third or later non-souls (3).
        // Rank-2 souls (6) and early non-souls (5) are never picked.
        if (chosen.Count >= MaxMulligan) return done ?? legal[0];
        foreach (var (card, value) in keepValues)
        {
            // The list is ascending, so the first value above the cap ends the search.
            if (value > MaxMulligan) break;
            if (picks.FirstOrDefault(p => p.Card == card) is { } pick) return pick;
        }
        return done ?? legal[0];
    }
}
