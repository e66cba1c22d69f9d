/*
 * Computes the continuous layer that statics, grants and granted keywords impose on a game state,
 * and caches it on that state. Compute gathers the effects printed on both players' face-up souls
 * (with their armaments) and realms, and the effects carried by live grants. It then runs negation
 * and drops every effect carried or sourced by a negated card. The rest is applied oldest first,
 * with immunities declared before the other modifiers. Keyword effects granted along the way loop
 * back for up to three rounds, and grant stat lines and restrictions are added last.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects
{
    /// <summary>
    /// The static-effect engine as a pure, cached function of the state —
    /// `ContinuousEffects.Snapshot(State)`, recomputed only when the state's version
    /// moves. It stores its result on GameState, not a static: two games on two
    /// threads must never share one.
    /// </summary>
    public static class ContinuousEffects
    {
        /// <summary>Compute-depth guard: a static whose condition / target selection reads
        /// the SNAPSHOT re-enters here. Per-thread (a static would cross concurrent threads),
        /// and the re-entrant call answers with the EMPTY snapshot and caches nothing.</summary>
        [System.ThreadStatic] private static bool _computing;

        /// <summary>
        /// Returns the cached snapshot while the state's version has not moved since it was stored.
        /// A re-entrant call during computation gets a fresh empty snapshot, so a static that reads
        /// the snapshot sees no continuous effects at all.
        /// </summary>
        public static ContinuousSnapshot Snapshot(GameState s)
        {
            if (s.ContinuousCache is ContinuousSnapshot cached && s.ContinuousCacheVersion == s.Version)
                return cached;
            if (_computing) return new ContinuousSnapshot();
            _computing = true;
            // The cache and its version are written only after Compute returns, and the flag is
            // cleared in finally. A throwing Compute therefore leaves the previous cache in place,
            // and later calls on this thread do not keep answering empty.
            try
            {
                var snap = Compute(s);
                s.ContinuousCache = snap;
                s.ContinuousCacheVersion = s.Version;
                return snap;
            }
            finally { _computing = false; }
        }

        private static ContinuousSnapshot Compute(GameState s)
        {
            var snap = new ContinuousSnapshot();

            // ---- gather carried effects (timestamped in printed bind order) -------
            var carried = new List<CarriedEffect>();
            // Effects of one card keep their printed order, because LINQ's OrderBy is stable and
            // they all share the card's timestamp and id.
            foreach (var id in new[] { s.TurnPlayer, s.TurnPlayer.Opponent })
            {
                var p = s.Player(id);
                foreach (var slot in s.Layout.SoulSlots)
                {
                    var st = p.SoulSlot(slot.Id);
                    // Only a face-up soul counts. Its armament's effects are gathered with it,
                    // with no face-up test of their own.
                    if (st.Soul is { } soul && s.Instance(soul).FaceUp)
                    {
                        AddPrinted(s, carried, soul);
                        if (st.Armament is { } arm) AddPrinted(s, carried, arm);
                    }
                }
                foreach (var slot in s.Layout.RealmSlots)
                    if (p.RealmSlot(slot.Id).Realm is { } realm && s.Instance(realm).FaceUp)
                        AddPrinted(s, carried, realm);
            }

            foreach (var g in s.Grants)
            {
                // A grant adds effects here only if it is live and lists at least one effect id.
                // Grant stat lines and restrictions are handled at the end.
                if (!g.IsLive(s) || g.EffectIds.Count == 0) continue;
                if (g.Recipient(s) is not { } recipient) continue;
                if (!Rules.Hierarchy.IsActiveOnField(s.Instance(recipient))) continue;
                // Effect ids unknown to TryGetEffect are skipped. Grant effects take the grant's
                // Id as their timestamp.
                var source = g.Source ?? recipient; // no Source → the recipient sources them
                foreach (var effectId in g.EffectIds)
                    if (s.Cards.TryGetEffect(effectId, out var ed))
                        carried.Add(new CarriedEffect(ed, recipient, source, s.Instance(recipient).Controller, g.Id));
            }

            // ---- negation pass ----
            // Negaters run before everything else, newest first. A card already negated
            // negates NOTHING: suppression only, no edit is committed here.
            var negaters = carried.Where(c => c.Effect.Kind == EffectKind.Static && c.Effect.Continuous?.Negate != null)
                                  .OrderByDescending(c => c.Timestamp).ThenBy(c => c.Carrier.Value).ToList();
            // Negaters run newest first, with ties going to the lower carrier id. Example: A
            // (timestamp 5) negates B (timestamp 3), and B would negate A. A runs first, so B is
            // already in Negated when its turn comes and is skipped.
            foreach (var nc in negaters)
            {
                if (snap.Negated.Contains(nc.Carrier.Value)) continue;
                var ctx = Ctx(s, nc);
                if (!Evaluator.TestCondition(ctx, nc.Effect.Continuous.While)) continue;
                // The negater never negates its own carrier, and only cards active on the field
                // are added.
                foreach (var id in Evaluator.Universe(s, nc.Controller))
                    if (id != nc.Carrier && Rules.Hierarchy.IsActiveOnField(s.Instance(id))
                        && Evaluator.Test(ctx, nc.Effect.Continuous.Negate.Of, id))
                        snap.Negated.Add(id.Value);
            }
            // Removing by Source also drops effects a negated card granted to another card.
            // Negaters that survive are registered but never applied again, because the later
            // passes filter out Negate specs.
            carried.RemoveAll(c => snap.Negated.Contains(c.Carrier.Value) || snap.Negated.Contains(c.Source.Value));

            // Every surviving effect, static or not, is registered under its carrier so that
            // EffectsOf can list it.
            var effects = carried.OrderBy(c => c.Timestamp).ThenBy(c => c.Carrier.Value).ToList();
            foreach (var c in effects) Register(snap, c);

            // Immunities declare BEFORE the modifiers they shield: the first pass
            // declares the immunities, the second applies everything in timestamp order.
            foreach (var c in effects.Where(c => c.Effect.Continuous?.Immunity != null)) Apply(s, snap, c, immunityPass: true);
            // Effects of granted keywords loop back in below, for up to three rounds.
            for (int pass = 0; pass < 3 && effects.Count > 0; pass++)
            {
                // Each round applies statics that have neither immunity nor negation and collects
                // the keyword effects they grant. Those are registered, their immunities are
                // declared, and they alone form the next round. Effects granted in the third round
                // are registered and their immunities declared, but nothing else of them is
                // applied.
                var granted = new List<CarriedEffect>();
                foreach (var c in effects)
                    if (c.Effect.Kind == EffectKind.Static && c.Effect.Continuous is { Immunity: null, Negate: null })
                        Apply(s, snap, c, immunityPass: false, granted);
                foreach (var g in granted) Register(snap, g);
                foreach (var c in granted.Where(g => g.Effect.Continuous?.Immunity != null)) Apply(s, snap, c, immunityPass: true);
                effects = granted;
            }

            // ---- grants ---------------------------------------------------
            foreach (var g in s.Grants)
            {
                // Grant stats and restrictions need only a live grant with a recipient. They skip
                // the active-on-field, negation and immunity checks.
                if (!g.IsLive(s)) continue;
                if (g.Recipient(s) is not { } recipient) continue;
                if (!g.Stats.Equals(StatLine.Zero)) AddStats(snap, recipient, g.Stats);
                if (g.CannotAttack) snap.NoAttack.Add(recipient.Value);
                if (g.CannotRecruitUnderlings) snap.NoRecruitUnderlings.Add(recipient.Value);
            }

            return snap;
        }

        /// <summary>
        /// The card is both carrier and source, and the effect takes the instance's controller and
        /// timestamp.
        /// </summary>
        private static void AddPrinted(GameState s, List<CarriedEffect> carried, InstanceId card)
        {
            var inst = s.Instance(card);
            foreach (var e in s.Definition(card).Effects)
                carried.Add(new CarriedEffect(e, card, card, inst.Controller, inst.Timestamp));
        }

        private static void Register(ContinuousSnapshot snap, CarriedEffect c)
        {
            if (!snap.Effects.TryGetValue(c.Carrier.Value, out var list)) snap.Effects[c.Carrier.Value] = list = new();
            list.Add(c);
        }

        private static EvalContext Ctx(GameState s, CarriedEffect c)
        {
            var inst = s.Instance(c.Carrier);
            // The wielder is the soul in the carrier's slot when the carrier sits in the armament
            // zone, and null otherwise.
            var wielder = inst.Zone == Zone.Armament && inst.Slot is { } sl
                ? s.Player(inst.Controller).SoulSlot(sl).Soul : null;
            return new EvalContext(s, c.Controller, self: c.Carrier, wielder: wielder);
        }

        private static void Apply(GameState s, ContinuousSnapshot snap, CarriedEffect c, bool immunityPass, List<CarriedEffect>? grantedOut = null)
        {
            var spec = c.Effect.Continuous!;
            var ctx = Ctx(s, c);
            // While is tested once per effect, not once per target.
            if (!Evaluator.TestCondition(ctx, spec.While)) return;
            // Rank comes from the source, not the carrier, so a granted keyword faces immunities
            // at the granting card's rank.
            int srcRank = s.Definition(c.Source).Rank;

            foreach (var target in Evaluator.Select(ctx, spec.To))
            {
                var inst = s.Instance(target);
                if (immunityPass)
                {
                    var im = spec.Immunity!;
                    // The rank ceiling is evaluated with the immune target as self.
                    if (!snap.Immunities.TryGetValue(target.Value, out var list)) snap.Immunities[target.Value] = list = new();
                    list.Add(new ContinuousSnapshot.ImmunityEntry
                    {
                        From = im.From,
                        Kinds = im.Kinds,
                        MaxSourceRank = Evaluator.Eval(ctx.WithSelf(target, inst.Controller), im.MaxSourceRank)
                    });
                    continue;
                }
                // Targets immune to static effects from this controller at the source's rank get
                // none of the spec.
                if (snap.IsImmune(s, target, c.Controller, srcRank, ImmunityKind.Static)) continue;

                // Amounts are evaluated with the carrier as self and summed by AddStats with
                // earlier bonuses.
                if (spec.Stats is { } st)
                    AddStats(snap, target, new StatLine(Evaluator.Eval(ctx, st.Atk), Evaluator.Eval(ctx, st.Def), Evaluator.Eval(ctx, st.Hp)));
                if (spec.AttackRule is { } ar)
                {
                    if (ar.AttacksPerCombat != null)
                        snap.AttacksPerCombat[target.Value] = System.Math.Max(
                            snap.AttacksPerCombat.TryGetValue(target.Value, out var prev) ? prev : 0, ar.AttacksPerCombat.Value); // two sources keep the higher
                    if (ar.IgnoreTargetDef) snap.IgnoreDef.Add(target.Value);
                    if (ar.CanAttackFromSecondLine) snap.SecondLine.Add(target.Value);
                }
                if (spec.Restriction is { } r)
                {
                    if (r.CannotAttack) snap.NoAttack.Add(target.Value);
                    if (r.CannotRecruitUnderlings) snap.NoRecruitUnderlings.Add(target.Value);
                }
                if (spec.Taunt is { } tn)
                {
                    // The rank exception reads the TAUNTER's own rank.
                    var en = ctx.WithSelf(target, inst.Controller);
                    snap.Taunts.Add(new ContinuousSnapshot.TauntEntry { Taunter = target, Controller = inst.Controller, Radius = tn.Radius, ExceptRankAtLeast = Evaluator.Eval(en, tn.ExceptTauntRankAtLeast) });
                }
                // A GRANTED keyword's effects ride the recipient at the granting effect's timestamp.
                if (spec.GrantKeyword != null && grantedOut != null)
                    foreach (var e in spec.GrantKeyword.Effects)
                        grantedOut.Add(new CarriedEffect(e, target, c.Source, inst.Controller, c.Timestamp));
            }
        }

        private static void AddStats(ContinuousSnapshot snap, InstanceId id, StatLine delta)
        {
            snap.StatBonus[id.Value] = (snap.StatBonus.TryGetValue(id.Value, out var cur) ? cur : StatLine.Zero) + delta;
        }
    }
}
