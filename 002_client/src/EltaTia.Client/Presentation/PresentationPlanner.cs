/*
 * Turns one viewer's list of game events into presentation steps, then filters them. Plan sends
 * each event through Add, which maps each event type to zero or more steps and sends every card
 * movement through Move, so a card's identity and face are attached only when the viewer owns it
 * or it lands face-up outside hand and deck. Plan then uses Names to find the cards each step
 * mentions. It drops any step naming a card the facts report as hidden from the viewer now, except
 * status changes, which are kept without their card. Events with no matching case add no step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Core;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;

namespace EltaTia.Client.Presentation
{
    /// <summary>
    /// Turns authoritative game events into presentation steps. This class performs no mutation and
    /// introduces no opponent-hidden data.
    /// </summary>
    public static class PresentationPlanner
    {
        /// <param name="s">Presentation-only printed/current side tables from the engine's game.</param>
        /// <param name="viewer">The local viewer; face derives from public information and never reads hidden state.</param>
        public static List<PresentationStep> Plan(CardFacts s, PlayerId viewer,
            IReadOnlyList<GameEvent> events)
        {
            var steps = new List<PresentationStep>();
            // Steps keep event order. The filter below walks backwards so that RemoveAt never
            // shifts an index it has yet to visit.
            foreach (var e in events) Add(s, viewer, e, steps);
            // A step naming a card now hidden from the viewer is dropped; a status change stays as a
            // generic line without a card.
            for (var i = steps.Count - 1; i >= 0; i--)
                if (Names(steps[i]).Any(id => s.HiddenNow(viewer, id)))
                    if (steps[i] is StatusChangedStep)
                        steps[i] = new StatusChangedStep(null);
                    else
                        steps.RemoveAt(i);
            return steps;
        }

        /// <summary>
        /// Every card instance a step names — none when a step carries no card at all.
        /// </summary>
        static IEnumerable<InstanceId> Names(PresentationStep step)
        {
            // Step kinds not listed here, such as shuffles, banners, priority and game over, name
            // no card, so the filter never removes them.
            switch (step)
            {
                case MoveCardStep m: if (m.Card != null) yield return m.Card.Value; break;
                case RevealStep r: if (r.Card != null) yield return r.Card.Value; break;
                case FlipStep f: yield return f.Card; break;
                // An attack names two cards, so it is dropped if either the attacker or the target
                // is hidden.
                case AttackStep a: yield return a.Attacker; yield return a.Target; break;
                case DamageStep d: yield return d.Card; break;
                case HealStep h: yield return h.Card; break;
                case CapturedStep c: yield return c.Card; break;
                case ShatteredStep r: yield return r.Card; break;
                case ActivatedStep a: yield return a.Source; break;
                case NegatedStep n: yield return n.Card; break;
                case StatusChangedStep s: if (s.Card != null) yield return s.Card.Value; break;
            }
        }

        /// <summary>
        /// A null instance yields no face; otherwise the facts supply the card's face.
        /// </summary>
        static CardId? Face(CardFacts s, InstanceId? card) => card == null ? null : s.Face(card.Value);

        /// <summary>
        /// When the facts know no owner for the card, it is shown as the opponent's.
        /// </summary>
        static PlayerId Owner(CardFacts s, PlayerId viewer, InstanceId card) =>
            s.Owner(card) ?? viewer.Opponent;

        static void Move(List<PresentationStep> steps, CardFacts s, PlayerId viewer,
            InstanceId? card, PlayerId owner, BoardPlace to, bool faceUp)
        {
            // Face by relationship: the viewer knows its own cards, and sees whatever is public.
            var touchesDeck = to.ZoneValue == ClientZone.Hand || to.ZoneValue == ClientZone.Deck;
            // Identity survives only if the viewer owns the card, or the card lands face-up
            // somewhere other than hand or deck. Example: an opponent draws a known card. Owner is
            // not the viewer and the destination is Hand, so identity becomes null and faceUp
            // becomes false, and the step moves an anonymous card.
            var identity = owner == viewer || (faceUp && !touchesDeck) ? card : null;
            // An opponent's card entering hand or deck is forced face-down, even when the event
            // says face-up.
            faceUp = faceUp && (owner == viewer || !touchesDeck);
            // Face and the face-up flag both need a surviving identity, so an anonymous move never
            // carries a face.
            steps.Add(new MoveCardStep(identity, faceUp && identity != null ? Face(s, identity) : null, owner, to, faceUp && identity != null));
        }

        static void Add(CardFacts s, PlayerId viewer, GameEvent e,
            List<PresentationStep> steps)
        {
            switch (e)
            {
                case CardDrawn d:
                    // A draw is face-up only when the event carries a card; a null card gives an
                    // anonymous, face-down move.
                    Move(steps, s, viewer, d.Card, d.Player, BoardPlace.Zone(ClientZone.Hand), faceUp: d.Card != null);
                    break;

                case CardTakenFromDeck drw:
                    Move(steps, s, viewer, drw.Card, drw.Player, BoardPlace.Zone(ClientZone.Hand), faceUp: drw.Card != null);
                    break;

                case CardReturnedToDeck r:
                    // Cards going into the deck are always moved face-down. The viewer's own card
                    // still keeps its identity.
                    Move(steps, s, viewer, r.Card, r.Player, BoardPlace.Zone(ClientZone.Deck), faceUp: false);
                    break;

                case CardPutOnDeckBottom b:
                    Move(steps, s, viewer, b.Card, b.Player, BoardPlace.Zone(ClientZone.Deck), faceUp: false);
                    break;

                case LeaderPlaced l:
                    Move(steps, s, viewer, l.Card, l.Player, BoardPlace.At(l.Slot), faceUp: true);
                    break;

                case SoulRecruited sr:
                    Move(steps, s, viewer, sr.Card, sr.Player, BoardPlace.At(sr.Slot), faceUp: true);
                    break;

                case ArmamentEquipped a:
                    Move(steps, s, viewer, a.Card, a.Player, BoardPlace.At(a.Slot), faceUp: true);
                    break;

                case AmbushLaid al:
                    // An ambush is laid face-down, so only its owner's view carries the card's
                    // identity; the opponent sees an anonymous card at the slot.
                    Move(steps, s, viewer, al.Card, al.Player, BoardPlace.At(al.Slot), faceUp: false);
                    break;

                case RealmInvoked ri:
                    Move(steps, s, viewer, ri.Card, ri.Player, BoardPlace.At(ri.Slot), faceUp: true);
                    break;

                case EventCast ec:
                    Move(steps, s, viewer, ec.Card, ec.Player, BoardPlace.Zone(ClientZone.EventSlot), faceUp: true);
                    // The cast card moves to the event slot first, then its activation is shown.
                    // Targets fall back to an empty list when there is no context.
                    steps.Add(new ActivatedStep(ec.Card, ec.Context?.Targets ?? Array.Empty<TargetRef>()));
                    break;

                case AmbushSetOff ao:
                    steps.Add(new FlipStep(ao.Card, true));      // turned face-up as its effect resolves
                    // Without a context, the activation is shown with no targets.
                    steps.Add(new ActivatedStep(ao.Card, ao.Context?.Targets ?? Array.Empty<TargetRef>()));
                    break;

                case EffectActivated ea:
                    steps.Add(new ActivatedStep(ea.Entry.Card, ea.Entry.Targets));
                    break;

                case CardMovedToElysium em:
                    // The destination side comes from the card's recorded owner rather than from
                    // any player on the event.
                    Move(steps, s, viewer, em.Card, Owner(s, viewer, em.Card),
                        BoardPlace.Zone(ClientZone.Elysium), faceUp: true);
                    break;

                case CardDiscarded dc:
                    Move(steps, s, viewer, dc.Card, dc.Player, BoardPlace.Zone(ClientZone.Elysium), faceUp: true);
                    break;

                case CardExiled ex:
                    Move(steps, s, viewer, ex.Card, Owner(s, viewer, ex.Card), BoardPlace.Zone(ClientZone.Exile), faceUp: true);
                    break;

                case SoulReturnedToHand rh:
                    // A returning soul is face-up only for its owner. An opponent's soul would
                    // lose its identity in Move anyway, because Hand counts as touching the deck.
                    Move(steps, s, viewer, rh.Soul, Owner(s, viewer, rh.Soul), BoardPlace.Zone(ClientZone.Hand),
                        faceUp: Owner(s, viewer, rh.Soul) == viewer);
                    break;

                case SoulTeleported t:
                    // Shown on the soul's controller's side, falling back to its owner.
                    Move(steps, s, viewer, t.Soul, s.Controller(t.Soul) ?? Owner(s, viewer, t.Soul), BoardPlace.At(t.To), faceUp: true);
                    break;

                case AttackDeclared ad:
                    steps.Add(new AttackStep(ad.Attacker, ad.Target));
                    break;

                case BattleStarted bs:
                    steps.Add(new AttackStep(bs.Attacker, bs.Target));
                    break;

                case DamageDealt dd:
                    // A zero-amount hit is shown only when it comes from an attack; zero damage
                    // from other sources adds no step.
                    if (dd.Amount > 0 || dd.IsAttack) steps.Add(new DamageStep(dd.Target, dd.Amount, dd.IsAttack));
                    break;

                case Healed h:
                    steps.Add(new HealStep(h.Target, h.Amount));
                    break;

                case SoulCaptured sc:
                    steps.Add(new CapturedStep(sc.Soul));
                    break;

                case RealmShattered rs:
                    steps.Add(new ShatteredStep(rs.Realm));
                    break;

                case EffectNegated nf:
                    steps.Add(new NegatedStep(nf.Card));
                    break;

                case GrantAdded g:
                    steps.Add(new StatusChangedStep(g.Grant.Target));
                    break;

                case GrantExpired:
                    // An expired grant names no card, so it always becomes a generic status line.
                    steps.Add(new StatusChangedStep(null));
                    break;

                case DeckShuffled deck:
                    steps.Add(new ShuffleStep(deck.Player));
                    break;

                case CardRevealed rv:
                    // The instance id is kept only for the viewer's own reveal, while the printed
                    // card id passes through for either player. An opponent's reveal therefore
                    // names no instance and is never removed by the hidden-card filter.
                    steps.Add(new RevealStep(rv.Player == viewer ? rv.Card : null, rv.CardId, rv.Player));
                    break;

                case TurnStarted ts:
                    steps.Add(new TurnBannerStep(ts.Player, ts.TurnNumber));
                    break;

                case StepEntered se:
                    steps.Add(new StepBannerStep(se.Step));
                    break;

                case WindowOpened wo:
                    steps.Add(new PriorityStep(wo.Priority));
                    break;

                case GameEnded ge:
                    // The winner and the reason are passed through unchanged to the game-over
                    // step.
                    steps.Add(new GameOverStep(ge.Winner, ge.Reason));
                    break;
            }
        }
    }
}
