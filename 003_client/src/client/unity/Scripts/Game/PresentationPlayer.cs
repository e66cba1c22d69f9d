using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Board;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;
using UnityEngine;

namespace EltaTia.Client.Unity.Game
{
    /// <summary>
    /// Plays the view transition as motion: cards fly between zones, the attacker lunges at
    /// its target, numbers float off in colour, the slain shatter or fall, and the turn
    /// banners across. Driven by the presentation plan, not by what happened — so an animation
    /// may repeat without ever re-deciding the rules.
    /// </summary>
    public sealed partial class PresentationPlayer : MonoBehaviour
    {
        public const float MoveSeconds   = 0.32f;
        public const float AttackSeconds = 0.36f;
        public const float PopupSeconds  = 0.55f;
        public const float BannerSeconds = 0.70f;
        public const float DrawSeconds   = 0.55f;
        public const float DrawStagger   = 0.2f;
        public const float FlipFrom      = 0.1f;
        public const float FlipTo        = 0.45f;
        private const float DrawLift     = 1.2f;
        private const float DrawGrow     = 0.3f;

        private float _factor = 1f;
        private readonly List<GameObject> _effects = new List<GameObject>();
        private readonly List<LandingFx> _landings = new List<LandingFx>();

        /// <summary>Cue for every step played; silent until the host sets it.</summary>
        public ISoundCues Sound { get; set; } = SilentSoundCues.Instance;
        private BoardView _board;
        private Hud _hud;
        private Func<PlayerId, string> _playerName;
        private Func<Step, string> _stepName;
        private Func<CardId, string> _cardName;
        private TextTable _text;
        private bool _skip;
        private PlayerView _after;

        public bool Busy { get; private set; }

        /// <summary>
        /// The camera itself, and the rig it works into. Null until the host sets them; without
        /// a camera, flights stay in board space.
        /// </summary>
        public Camera Camera { get; set; }
        public BoardCamera View { get; set; }

        public void Init(BoardView board, Hud hud, TextTable text,
                         Func<PlayerId, string> playerName,
                         Func<Step, string> stepName,
                         Func<CardId, string> cardName)
        {
            _board = board; _hud = hud; _text = text;
            _playerName = playerName; _stepName = stepName; _cardName = cardName;
        }

        /// <summary>Skip the rest of this transition now; the settled board is already there.</summary>
        public void Skip() { if (Busy) _skip = true; }

        private void OnDisable()
        {
            // Effects left floating would outlive the board they belong to.
            foreach (var effect in _effects)
                if (effect != null) Destroy(effect);
            _effects.Clear();
            // Resetting here lets a later Play start clean after the behaviour is disabled in
            // mid-transition.
            Busy = false;
            _skip = false;
        }

        public void Play(IReadOnlyList<PresentationStep> steps, float factor, Action onDone, PlayerView after = null)
        {
            // Cleared on every call, so a Skip left over from an earlier transition cannot cut
            // this one short.
            _skip = false;
            _factor = factor;
            _after = after;
            // With a factor of zero or less, or nothing to play, onDone runs at once and
            // synchronously, and Busy is never set.
            if (factor <= 0f || steps.Count == 0) { onDone(); return; }
            StartCoroutine(Run(steps, onDone));
        }

        private IEnumerator Run(IReadOnlyList<PresentationStep> steps, Action onDone)
        {
            Busy = true;

            for (var i = 0; i < steps.Count && !_skip; i++)
            {
                if (IsDraw(steps[i]))
                {
                    // Consecutive draws fly together as one round.
                    var round = new List<MoveCardStep>();
                    while (i < steps.Count && IsDraw(steps[i])) round.Add((MoveCardStep)steps[i++]);
                    // The inner loop stops one past the last draw; stepping back keeps the outer
                    // loop's i++ from skipping the step that follows the round.
                    i--;
                    yield return Draws(round);
                    continue;
                }
                Sound.Play(steps[i]);
                yield return StepRoutine(steps[i]);
            }
            // Landings are ended early only on a skip. A transition that runs its course leaves
            // them to finish on their own.
            if (_skip) EndLandings();
            Busy = false;
            onDone();
        }

        /// <summary>
        /// An interrupted transition still ends on the settled board: a landing that has not
        /// run its course yet gets it now, not when the next transition's cards land on top of
        /// it.
        /// </summary>
        private void EndLandings()
        {
            foreach (var fx in _landings) if (fx != null) fx.End();
            _landings.Clear();
        }

        private bool IsDraw(PresentationStep step)
        {
            // A move into a hand counts as a draw only for a card with no id or one not yet on the
            // board; a card already standing somewhere that returns to the hand flies alone
            // through StepRoutine.
            return step is MoveCardStep m
                && m.To.ZoneValue == ClientZone.Hand
                && (m.Card is not { } id || _board.Find(id) == null);
        }

        /// <summary>Scales a length by the playback factor.</summary>
        private float D(float seconds) => seconds * _factor;

        private IEnumerator StepRoutine(PresentationStep step)
        {
            switch (step)
            {
                case MoveCardStep m:
                {
                    var inHand = m.To.ZoneValue == ClientZone.Hand;
                    var to = _board.Pos(m.Owner, m.To);
                    var card = m.Card is { } id ? _board.Find(id) : null;
                    if (card == null)
                        card = inHand
                            ? _board.SpawnTemporaryBack(_board.transform, _board.Pos(m.Owner, ClientZone.Deck), 1f)
                            : _board.SpawnTemporaryBack(_board.HandParent,
                                _board.Pos(m.Owner, ClientZone.Hand), _board.HandCardScale(m.Owner));
                    card.SetOrder(200);
                    // The end scale is the hand's scale for a hand. Otherwise it keeps the card's
                    // current scale when the card is on the board, or uses 1 when it comes from
                    // elsewhere.
                    var toScale = inHand
                        ? _board.HandCardScale(m.Owner)
                        : card.transform.parent == _board.transform ? card.transform.localScale.x : 1f;
                    var landing = Landing(m, out var sigil);
                    yield return Fly(card.transform, inHand, to, toScale, D(MoveSeconds), landing.Drop);
                    // A skipped flight lands with no effects.
                    if (_skip) yield break;
                    // A card that lands in a slot gets its landing effects; landing in a hand
                    // gets none.
                    if (m.To.Slot is { } at)
                    {
                        var fx = LandingEffects.Play(_board, m.Owner, at, landing, sigil, _factor, View);
                        // Kept in both lists: _effects lets OnDisable destroy the object, and
                        // _landings lets a skip end the landing.
                        if (fx != null) { _effects.Add(fx); _landings.Add(fx.GetComponent<LandingFx>()); }
                    }
                }
                break;

                case FlipStep f:
                {
                    var card = _board.Find(f.Card);
                    if (card != null) yield return Flip(card.transform, D(0.24f));
                }
                break;

                case RevealStep r:
                    // The banner is held 1.5 times as long as the wait, so it is still showing
                    // while the next steps start.
                    _hud.Banner($"{_playerName(r.Player)}: {_cardName(r.Face)}", D(BannerSeconds) * 1.5f);
                    yield return Wait(D(BannerSeconds));
                    break;

                case AttackStep a:
                {
                    var from = _board.Find(a.Attacker);
                    var target = _board.Find(a.Target);
                    if (from != null && target != null)
                        yield return Lunge(from, target.transform.position, D(AttackSeconds));
                }
                break;

                case DamageStep d:
                    Popup(d.Card, "-" + d.Amount, Palette.Damage);
                    _board.Find(d.Card)?.Flash(Palette.Damage, D(PopupSeconds));
                    yield return Shake(d.Card, D(PopupSeconds));
                    break;

                case HealStep h:
                    Popup(h.Card, "+" + h.Amount, Palette.Heal);
                    yield return Wait(D(PopupSeconds));
                    break;

                case CapturedStep cap:
                    yield return Shake(cap.Card, D(0.3f));
                    yield return Die(cap.Card, DeathLook.Captured);
                    break;

                case ShatteredStep sh:
                    yield return Shake(sh.Card, D(0.3f));
                    yield return Die(sh.Card, DeathLook.Shattered);
                    break;

                case ActivatedStep act:
                    yield return Arrows(act, D(0.6f));
                    break;

                case NegatedStep n:
                    Popup(n.Card, _text.Get("popup.negated"), Palette.Highlight);
                    yield return Wait(D(PopupSeconds));
                    break;

                case ShuffleStep sh:
                    yield return Wiggle(_board.Pos(sh.Player, ClientZone.Deck), D(0.25f));
                    break;

                case TurnBannerStep t:
                    _hud.Banner(_text.Get("hud.turnBanner", t.Turn, _playerName(t.Player)), D(BannerSeconds) * 1.5f);
                    yield return Wait(D(BannerSeconds));
                    break;

                case StepBannerStep sb:
                    // Other steps give no banner and no pause.
                    if (sb.Step is Step.Preparation or Step.Combat or Step.Emplacement)
                    {
                        _hud.Banner(_stepName(sb.Step), D(BannerSeconds));
                        yield return Wait(D(0.35f));
                    }
                    break;
            }
        }

        /// <summary>
        /// How hard this landing hits: a leader in its slot hits hardest, any other card lands
        /// by its rank.
        /// </summary>
        private LandingPlan Landing(MoveCardStep m, out CardAttribute? sigil)
        {
            sigil = null;
            if (m.To.Slot is not { } slot) return LandingPlan.None;
            // A face-down card has no definition, so it lands with the weight given to no rank.
            var def = m.FaceUp && m.Face is { } f ? _board.DefinitionOf(f) : null;
            var leader = def is { IsLeader: true } && _board.IsLeaderSlot(slot);
            if (leader) sigil = def.Attribute;
            return LandingImpact.Plan(leader ? LandingWeight.Leader : LandingImpact.WeightOf(def?.Rank, def is not null),
                m.Owner != _board.Viewer, FxAssets.Level, FxAssets.CameraShake, FxAssets.Rich, FxAssets.Distortion);
        }

        private IEnumerator Wait(float seconds)
        {
            // Unscaled time keeps every pause independent of Time.timeScale.
            var end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end && !_skip) yield return null;
        }

        private IEnumerator Tween(Transform t, Vector3 to, float seconds)
        {
            var from = t.localPosition;
            var start = Time.unscaledTime;
            while (!_skip && t != null)
            {
                // With zero or less seconds, a = 1 and the card jumps to the end on the first
                // frame.
                var a = seconds <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - start) / seconds);
                // Ease-out: fast off the hand, settling on the place.
                t.localPosition = Vector3.Lerp(from, to, 1f - (1f - a) * (1f - a));
                if (a >= 1f) break;
                yield return null;
            }
            // Also runs on a skip, so a skipped tween still leaves the card at its target.
            if (t != null) t.localPosition = to;
        }

        /// <summary>
        /// The ends of a flight, where there is a screen to fly to and from. A card flying into
        /// or out of the hands travels in the hands' space, from and to where it appears on
        /// screen. Without a camera or separate hands, cards travel in board space.
        /// </summary>
        private IEnumerator Fly(Transform t, bool toHand, Vector3 to, float toScale, float seconds, bool drop = false)
        {
            var hands = _board.HandParent;
            var board = _board.transform;
            var endScale = Vector3.one * toScale;
            // Board space is used when the hands share the board's transform, when there is no
            // camera, or when a card neither heads for the hands nor starts there.
            if (hands == board || Camera == null || (!toHand && t.parent != hands))
            {
                yield return Tween(t, to, seconds);
                if (t != null) t.localScale = endScale;
                yield break;
            }
            Vector3 fromPos, fromScale;
            if (t.parent == hands) { fromPos = t.localPosition; fromScale = t.localScale; }
            else
            {
                // A start behind the camera has no place on screen, so the flight starts at its
                // own end and only the final snap is seen.
                if (!ImageOnRig(t.localPosition, t.localScale.x, out fromPos, out fromScale))
                { fromPos = to; fromScale = endScale; }
                t.SetParent(hands, false);
            }
            t.localRotation = Quaternion.identity;
            var start = Time.unscaledTime;
            while (!_skip && t != null)
            {
                var a = seconds <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - start) / seconds);
                var e = 1f - (1f - a) * (1f - a);
                var target = to;
                var targetScale = endScale;
                // The screen image of the destination is recomputed each frame because the camera
                // may move during the flight. If the destination falls behind the camera, the
                // flight ends and snaps into place.
                if (!toHand && !ImageOnRig(to, toScale, out target, out targetScale)) break;
                t.localPosition = Vector3.Lerp(fromPos, target, e);
                t.localScale = Vector3.Lerp(fromScale, targetScale, e)
                             * (drop ? 1f + 0.12f * LandingImpact.DropSize(a) : 1f);
                if (a >= 1f) break;
                yield return null;
            }
            if (t == null) yield break;
            // Leaving the hands, the card is reparented to the board before its board-space
            // position and scale are set.
            if (!toHand) t.SetParent(board, false);
            t.localPosition = to;
            t.localRotation = Quaternion.identity;
            t.localScale = endScale;
        }

        /// <summary>
        /// Where a point of the board, with a card's size at the given scale, stands on the
        /// screen: where its centre is and how much room its two sides take. False when a point
        /// is behind the camera.
        /// </summary>
        private bool ImageOnRig(Vector3 boardLocal, float scale, out Vector3 position, out Vector3 size)
        {
            var board = _board.transform;
            var centre = board.TransformPoint(boardLocal);
            var half = board.TransformVector(new Vector3(CardView.Size.x * scale / 2f, 0f, 0f));
            var up = board.TransformVector(new Vector3(0f, CardView.Size.y * scale / 2f, 0f));
            var points = new[] { centre, centre - half, centre + half, centre - up, centre + up };
            var screen = new Vector2[points.Length];
            position = size = default;
            for (var i = 0; i < points.Length; i++)
            {
                var s = Camera.WorldToScreenPoint(points[i]);
                if (s.z <= 0f) return false;
                screen[i] = BoardCamera.ScreenToHands(s);
            }
            position = screen[0];
            // The size is the card's screen span divided by its own size, so it acts as a scale in
            // the hands' space. A card 1 wide spanning 2 on screen gives x = 2.
            size = new Vector3(Vector2.Distance(screen[1], screen[2]) / CardView.Size.x,
                               Vector2.Distance(screen[3], screen[4]) / CardView.Size.y, 1f);
            return true;
        }

        /// <summary>
        /// A round of draws, flown together: every card heads for where it will lie in the row
        /// once the round is in, and each rises a beat behind the one in front.
        /// </summary>
        private IEnumerator Draws(List<MoveCardStep> draws)
        {
            // The viewer's places come from the view after the transition, the other player's
            // from the backs already standing in the row.
            var places = new (int Index, int Count, VisibleCard Face)[draws.Count];
            foreach (var owner in PlayerId.Both)
            {
                var mine = Enumerable.Range(0, draws.Count).Where(i => draws[i].Owner == owner).ToList();
                if (mine.Count == 0) continue;
                if (owner == _board.Viewer && _after != null) OwnPlaces(owner, draws, mine, places);
                else BackPlaces(owner, mine, places);
            }

            var running = 0;
            for (var i = 0; i < draws.Count; i++)
            {
                if (_skip) break;
                var draw = draws[i];
                var (index, count, face) = places[i];
                Sound.Play(draw);
                var card = _board.SpawnDrawn(draw.Owner, draw.Owner == _board.Viewer ? draw.Card : null, index);
                card.SetOrder(200 + 2 * running); // the last dealt stands in front
                running++;
                // Running counts flights still in the air. Each one decrements it when it lands,
                // and the wait below holds the round open until all of them are in.
                StartCoroutine(Then(DrawFlight(card, _board.HandPos(draw.Owner, index, count),
                                               _board.HandCardScale(draw.Owner), face, D(DrawSeconds)),
                               () => running--));
                yield return Wait(D(DrawStagger));
            }
            while (running > 0 && !_skip) yield return null;
        }

        /// <summary>
        /// The viewer's hand after the round: the cards already held keep their places, the
        /// drawn ones are found by their id, and anything not found in the hand goes to the back.
        /// </summary>
        private void OwnPlaces(PlayerId owner, List<MoveCardStep> draws, List<int> mine,
                               (int Index, int Count, VisibleCard Face)[] places)
        {
            var hand = _after.Self.Hand;
            // Total counts the cards held after the round plus each draw that has no id or is not
            // found there. For example, 5 cards held after the round, both of them drawn and both
            // found, gives a total of 5.
            var total = hand.Count + mine.Count(i => !draws[i].Card.HasValue || IndexOf(hand, draws[i].Card.Value) < 0);

            for (var k = 0; k < hand.Count; k++)
            {
                // Cards already in the hand make room for the arrivals.
                var kept = _board.Find(hand[k].Id);
                // Only cards already in the hands' space are moved up. The drawn cards are not on
                // the board yet, since IsDraw required Find to miss them, so they get no tween
                // here.
                if (kept != null && kept.transform.parent == _board.HandParent)
                    StartCoroutine(Tween(kept.transform, _board.HandPos(owner, k, total), D(0.33f)));
            }

            var handed = hand.Count;
            foreach (var j in mine)
            {
                var draw = draws[j];
                var k = draw.Card is { } id ? IndexOf(hand, id) : -1;
                var face = draw.FaceUp && draw.Card is { } drawn
                    ? _after.AllVisibleCards().FirstOrDefault(c => c.Id == drawn) : null;
                // A drawn card found in the hand takes its index there. Any other takes the next
                // place after the held cards, in the order of the round.
                places[j] = (k >= 0 ? k : handed++, total, face);
            }
        }

        /// <summary>
        /// The opponent's backs already in the row close up to make room, and the new backs are
        /// placed after them.
        /// </summary>
        private void BackPlaces(PlayerId owner, List<int> mine, (int Index, int Count, VisibleCard Face)[] places)
        {
            var already = 0;
            while (_board.OpponentHandCard(owner, already) != null) already++;
            var total = already + mine.Count;
            for (var k = 0; k < already; k++)
                StartCoroutine(Tween(_board.OpponentHandCard(owner, k).transform,
                                     _board.HandPos(owner, k, total), D(0.33f)));
            for (var j = 0; j < mine.Count; j++) places[mine[j]] = (already + j, total, null);
        }

        private static int IndexOf(IReadOnlyList<VisibleCard> hand, InstanceId id)
        {
            for (var k = 0; k < hand.Count; k++) if (hand[k].Id == id) return k;
            return -1;
        }

        /// <summary>Runs a routine to its end and then <paramref name="done"/>.</summary>
        private static IEnumerator Then(IEnumerator routine, Action done)
        {
            yield return routine;
            done();
        }

        /// <summary>
        /// One card of a round: it rises in an arc into its place in the row, while the face
        /// comes round partway through the flight.
        /// </summary>
        private IEnumerator DrawFlight(CardView card, Vector3 to, float toScale, VisibleCard face, float seconds)
        {
            var t = card.transform;
            var hands = _board.HandParent;
            var endScale = Vector3.one * toScale;
            var fromPos = t.localPosition;
            var fromScale = t.localScale;
            if (hands != _board.transform)
            {
                // A drawn card is spawned in board space and projected into the hands' space.
                // Without a camera, or behind it, it starts at its place in the row.
                if (Camera == null || !ImageOnRig(t.localPosition, t.localScale.x, out fromPos, out fromScale))
                { fromPos = to; fromScale = endScale; }
                t.SetParent(hands, false);
            }
            t.localRotation = Quaternion.identity;

            var shown = face == null;
            var start = Time.unscaledTime;
            while (!_skip && t != null)
            {
                var a = seconds <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - start) / seconds);
                var e = 1f - (1f - a) * (1f - a);
                // The arc is 0 at both ends and 1 at a = 0.5, so at mid-flight the card rides 1.2
                // higher and stands 30% larger.
                var arc = Mathf.Sin(a * Mathf.PI);
                var scale = Vector3.Lerp(fromScale, endScale, e) * (1f + DrawGrow * arc);
                // Turn runs from 0 to 1 while a goes from 0.1 to 0.45. It reaches 0.5, where the
                // cosine squashes the card to an edge, at a = 0.1 + 0.5 × 0.35 = 0.275. That is
                // when the face is swapped in, so the change happens while the card is out of
                // sight.
                var turn = Mathf.Clamp01((a - FlipFrom) / (FlipTo - FlipFrom));
                if (!shown && turn >= 0.5f) { _board.ShowFace(card, face); shown = true; }
                // The cosine squashes the card, so the halfway of the turn is an edge.
                scale.x *= Mathf.Abs(Mathf.Cos(turn * Mathf.PI));
                t.localPosition = Vector3.Lerp(fromPos, to, e) + new Vector3(0f, DrawLift * arc, 0f);
                t.localScale = scale;
                if (a >= 1f) break;
                yield return null;
            }
            if (t == null) yield break;
            // A skipped flight still ends face up with its face shown.
            if (!shown) _board.ShowFace(card, face);
            t.localPosition = to;
            t.localScale = endScale;
        }

        private IEnumerator Flip(Transform t, float seconds)
        {
            var scale = t.localScale;
            var start = Time.unscaledTime;
            while (!_skip && t != null)
            {
                var a = seconds <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - start) / seconds);
                // Squash to an edge and reopen: the card turns over without moving.
                t.localScale = new Vector3(scale.x * Mathf.Abs(Mathf.Cos(a * Mathf.PI)), scale.y, scale.z);
                if (a >= 1f) break;
                yield return null;
            }
            if (t != null) t.localScale = scale;
        }

        private IEnumerator Lunge(CardView card, Vector3 target, float seconds)
        {
            card.SetOrder(200);
            var home = card.transform.localPosition;
            // A short step toward, and back — the attacker leans in on its foe.
            var mid = Vector3.Lerp(home, card.transform.parent.InverseTransformPoint(target), 0.6f);
            yield return Tween(card.transform, mid, seconds * 0.5f);
            yield return Tween(card.transform, home, seconds * 0.5f);
        }

        private IEnumerator Shake(InstanceId id, float seconds)
        {
            var card = _board.Find(id);
            if (card == null) { yield return Wait(seconds); yield break; }
            var home = card.transform.localPosition;
            var start = Time.unscaledTime;
            while (!_skip && card != null && Time.unscaledTime - start < seconds)
            {
                var a = (Time.unscaledTime - start) / Mathf.Max(0.01f, seconds);
                // The sway is 0.05 at most and shrinks linearly to nothing. Sin(a × 40) gives
                // about 6.4 swings over the whole shake.
                card.transform.localPosition = home + new Vector3(Mathf.Sin(a * 40f) * 0.05f * (1f - a), 0f, 0f);
                yield return null;
            }
            if (card != null) card.transform.localPosition = home;
        }

        /// <summary>The deck's shuffle: a pause where the deck stands.</summary>
        private IEnumerator Wiggle(Vector3 at, float seconds) => Wait(seconds);

        private void Popup(InstanceId id, string text, Color color)
        {
            var card = _board.Find(id);
            if (card == null) return;
            var go = new GameObject("Popup");
            go.transform.SetParent(_board.transform, false);
            go.transform.position = card.transform.position + new Vector3(0, 0.2f, -0.2f);
            if (Camera != null) go.transform.rotation = Camera.transform.rotation;
            var tmp = go.AddComponent<TMPro.TextMeshPro>();
            tmp.text = text;
            tmp.fontSize = 3.2f;
            tmp.fontStyle = TMPro.FontStyles.Bold;
            tmp.color = color;
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.rectTransform.sizeDelta = new Vector2(2.4f, 0.6f);
            // Drawn above the arrows (300) and above moving cards (200 and up).
            tmp.sortingOrder = 400;
            _effects.Add(go);
            // A popup lasts at least half a second at any factor; at factor 1 it lasts 0.55 × 1.6
            // = 0.88 s.
            StartCoroutine(FloatAndFade(go, tmp, Mathf.Max(0.5f, D(PopupSeconds) * 1.6f)));
        }

        private IEnumerator FloatAndFade(GameObject go, TMPro.TextMeshPro tmp, float seconds)
        {
            var start = Time.unscaledTime;
            var home = go.transform.localPosition;
            // A popup does not stop on a skip. It floats out its full time, or until OnDisable
            // destroys it.
            while (go != null && Time.unscaledTime - start < seconds)
            {
                var a = (Time.unscaledTime - start) / seconds;
                go.transform.localPosition = home + new Vector3(0f, a * 0.5f, 0f);
                if (Camera != null) go.transform.rotation = Camera.transform.rotation;
                // The fade is slow at first and fast at the end: alpha is 0.75 halfway and 0 at
                // the end.
                tmp.alpha = 1f - a * a;
                yield return null;
            }
            _effects.Remove(go);
            if (go != null) Destroy(go);
        }

        private IEnumerator Arrows(ActivatedStep step, float seconds)
        {
            var source = _board.Find(step.Source);
            var bars = new List<GameObject>();
            if (source != null)
            {
                source.SetHighlight(true);
                foreach (var t in step.Targets)
                {
                    var to = _board.Pos(t.Player, t.Slot);
                    var from = source.transform.localPosition;
                    var bar = SpriteFactory.Box(_board.transform, "Arrow",
                        new Vector2(Vector3.Distance(from, to), 0.06f), Palette.Highlight, 300, false);
                    bar.transform.localPosition = (from + to) / 2f;
                    // The bar is centred between the two ends and turned to the angle from source
                    // to target, with its length being the distance between them.
                    bar.transform.localRotation = Quaternion.Euler(0, 0,
                        Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg);
                    bars.Add(bar.gameObject);
                    _effects.Add(bar.gameObject);
                }
            }
            yield return Wait(seconds);
            // The bars are removed from _effects as they are destroyed, so OnDisable does not
            // touch them again.
            foreach (var bar in bars) { _effects.Remove(bar); Destroy(bar); }
            if (source != null) source.SetHighlight(false);
        }
    }
}
