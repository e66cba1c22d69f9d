/*
 * Turns each event of a batch into at most one log line, written by the text table in its
 * language. Describe walks the events in order and keeps a line for every event that yields one;
 * Line chooses a text key and its arguments by event type. Player names are looked up by player
 * index, and card names go from the batch's CardFacts to a face, then to the card database's name.
 * A card whose face the facts lack is written with the face-down text, so hidden cards are never
 * named.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Events;

namespace EltaTia.Client.Presentation;

/// <summary>One line of the game log.</summary>
public sealed record LogLine(string Text);

/// <summary>
/// Writes a batch of events as log lines in the text table's language, naming only the cards the viewer
/// knows. A turn's first line starts with "—".
/// </summary>
public sealed class GameLog
{
    private readonly TextTable _text;
    /// <summary>
    /// Holds one display name per player, read by PlayerId.Index, so it needs an entry for every
    /// index the events carry.
    /// </summary>
    private readonly IReadOnlyList<string> _names;
    private readonly CardDatabase _cards;

    public GameLog(TextTable text, IReadOnlyList<string> names, CardDatabase cards)
    {
        _text = text;
        _names = names;
        _cards = cards;
    }

    /// <summary>
    /// The result can be shorter than the batch, because unknown event types and automatic passes
    /// give no line and are skipped rather than left as gaps.
    /// </summary>
    public List<LogLine> Describe(CardFacts facts, PlayerId viewer, IReadOnlyList<GameEvent> events)
    {
        var lines = new List<LogLine>();
        foreach (var e in events)
        {
            var text = Line(facts, viewer, e);
            if (text != null) lines.Add(new LogLine(text));
        }
        return lines;
    }

    private string Name(PlayerId p) => _names[p.Index];

    /// <summary>
    /// Both a null id and an id with no known face give the face-down text, so a missing card and a
    /// hidden card read the same.
    /// </summary>
    private string Card(CardFacts facts, InstanceId? id) =>
        id is { } known && facts.Face(known) is { } face ? Card(face) : _text.Get(TextKeys.DetailFaceDown);

    /// <summary>
    /// Falls back to the raw face id when the database has no definition for it.
    /// </summary>
    private string Card(CardId face) => _cards.TryGet(face, out var def) ? def.Name : face.Value;

    private string Line(CardFacts f, PlayerId viewer, GameEvent e)
    {
        switch (e)
        {
            // The card is named only when the event carries it and the facts know its face;
            // otherwise the hidden-draw line names just the player.
            case CardDrawn d:
                return d.Card != null && f.Face(d.Card.Value) != null
                    ? _text.Get(TextKeys.LogDrew, Name(d.Player), Card(f, d.Card))
                    : _text.Get(TextKeys.LogDrewHidden, Name(d.Player));
            case CardTakenFromDeck t:
                return t.Card != null && f.Face(t.Card.Value) != null
                    ? _text.Get(TextKeys.LogDrew, Name(t.Player), Card(f, t.Card))
                    : _text.Get(TextKeys.LogDrewHidden, Name(t.Player));
            case LeaderPlaced l: return _text.Get(TextKeys.LogLeaderChosen, Name(l.Player), Card(f, l.Card));
            case SoulRecruited r: return _text.Get(TextKeys.LogRecruited, Name(r.Player), Card(f, r.Card));
            case EventCast c: return _text.Get(TextKeys.LogCast, Name(c.Player), Card(f, c.Card));
            case ArmamentEquipped a: return _text.Get(TextKeys.LogEquipped, Name(a.Player), Card(f, a.Card));
            case AmbushLaid a: return _text.Get(TextKeys.LogLaidAmbush, Name(a.Player));
            case AmbushSetOff a: return _text.Get(TextKeys.LogSetOff, Name(a.Player), Card(f, a.Card));
            case RealmInvoked r: return _text.Get(TextKeys.LogInvoked, Name(r.Player), Card(f, r.Card));
            // Attacker and target are resolved separately, so one can be named while the other
            // shows face-down.
            case AttackDeclared a: return _text.Get(TextKeys.LogAttack, Card(f, a.Attacker), Card(f, a.Target));
            case DamageDealt d: return _text.Get(TextKeys.LogDamage, Card(f, d.Target), d.Amount);
            case Healed h: return _text.Get(TextKeys.LogHealed, Card(f, h.Target), h.Amount);
            case SoulCaptured s: return _text.Get(TextKeys.LogCaptured, Card(f, s.Soul));
            case RealmShattered r: return _text.Get(TextKeys.LogShattered, Card(f, r.Realm));
            case EffectActivated a: return _text.Get(TextKeys.LogEffect, Card(f, a.Entry.Card));
            case EffectNegated n: return _text.Get(TextKeys.LogNegated, Card(f, n.Card));
            case StackEntryResolved r: return _text.Get(r.Resolved ? TextKeys.LogResolved : TextKeys.LogFizzled, Card(f, r.Card));
            case CardDiscarded d: return _text.Get(TextKeys.LogDiscarded, Name(d.Player), Card(f, d.Card));
            case CardExiled x: return _text.Get(TextKeys.LogExiled, Card(f, x.Card));
            // A reveal carries the face itself, so it is named from the database without asking
            // the facts.
            case CardRevealed r: return _text.Get(TextKeys.LogRevealed, Name(r.Player), Card(r.CardId));
            case SoulReturnedToHand r: return _text.Get(TextKeys.LogReturned, Card(f, r.Soul));
            case SoulTeleported t: return _text.Get(TextKeys.LogTeleported, Card(f, t.Soul), t.To.Value);
            case TurnStarted t: return _text.Get(TextKeys.LogTurn, t.TurnNumber, Name(t.Player));
            // The step's name is a second lookup nested inside the line; a key missing from the
            // table comes back as the key itself.
            case StepEntered s: return _text.Get(TextKeys.LogStep, _text.Get(StepKey(s.Step)));
            // Returning null here drops the pass from the log entirely.
            case PriorityPassed p: return p.Automatic ? null : _text.Get(TextKeys.LogPassed, Name(p.Player));
            case DeckShuffled d: return _text.Get(TextKeys.LogShuffled, Name(d.Player));
            case CardsLookedAt l: return _text.Get(TextKeys.LogLookedAt, Name(l.Player), l.Count);
            case ChoiceMade c: return _text.Get(TextKeys.LogChoice, Name(c.Player));
            // The viewer's own mulligan shows how many cards were submitted, with a null list
            // counting as 0; the opponent's hides the count.
            case MulliganSubmitted m:
                return m.Player == viewer
                    ? _text.Get(TextKeys.LogMulligan, Name(m.Player), m.Cards?.Count ?? 0)
                    : _text.Get(TextKeys.LogMulliganOpponent, Name(m.Player));
            // An aborted game is reported as aborted even when a winner is set; otherwise a winner
            // is named if there is one.
            case GameEnded g:
                return g.Reason == EndReason.Aborted ? _text.Get(TextKeys.LogGameAborted)
                    : g.Winner is { } w ? _text.Get(TextKeys.LogGameOver, Name(w))
                    : _text.Get(TextKeys.GameOverNoWinner);
            default: return null;
        }
    }

    /// <summary>The text key of a step's name: "step." and the step in camel case; escalation is short.</summary>
    private static string StepKey(Step step) => step == Step.EscalationChoice
        ? TextKeys.StepEscalation
        : "step." + char.ToLowerInvariant(step.ToString()[0]) + step.ToString().Substring(1);
}
