using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Views;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// Re-deals the cards an observer cannot see: each owner's hidden cards are redistributed among
    /// that owner's hidden places, honouring slot constraints (ambush rank limits, the leader choice),
    /// with all draws taken from a separately seeded RNG.
    /// </summary>
    internal static class Determinizer
    {
        // A hypothesis draw is a fresh random source, not the match's dealing stream.
        private const ulong Sequence = 104372191000549UL;

        /// <summary>
        /// Returns a re-dealt clone of <paramref name="real"/>. Invariant checking is turned off unless
        /// requested, the game RNG is reseeded and the version bumped.
        /// </summary>
        public static GameState Determinize(GameState real, PlayerId observer, ulong seed, bool checkInvariants)
        {
            var s = real.Clone();
            if (!checkInvariants && s.Rules.CheckInvariants)
            {
                var rules = s.Rules.Clone();
                rules.CheckInvariants = false;
                s.Rules = rules;
            }
            var rng = new Pcg32(seed, Sequence);

            var visible = new HashSet<InstanceId>(ViewBuilder.Build(s, observer).AllVisibleCards().Select(c => c.Id));
            // Until recruiting ends, the observer's own deck counts as known and is never
            // re-dealt.
            if (s.Step <= Step.SetupRecruit) visible.UnionWith(s.Player(observer).Deck);

            foreach (var owner in PlayerId.Both)
            {
                var unknown = s.Instances.Where(i => i.Owner == owner && !visible.Contains(i.Id)).ToList();
                if (unknown.Count == 0) continue;

                // Sorting the pool ordinally makes every draw depend only on the seed and the set
                // of hidden cards, not on instance order.
                var pool = unknown.Select(i => i.CardId).OrderBy(c => c.Value, StringComparer.Ordinal).ToList();
                // Leader choice ranks -1 and goes first, then soul slots by ascending max rank, so
                // narrow filters pick before wider ones take their cards; ties break by id.
                var constrained = unknown
                    .Where(i => Constraint(s, i) != null)
                    .OrderBy(i => ConstraintRank(s, i))
                    .ThenBy(i => i.Id.Value);
                var assigned = new Dictionary<InstanceId, CardId>();

                foreach (var place in constrained)
                {
                    var fits = Constraint(s, place);
                    var candidates = Enumerable.Range(0, pool.Count).Where(k => fits(s.Cards.Get(pool[k]))).ToList();
                    // With no fitting card, the place's real card is the only candidate if it is
                    // still in the pool.
                    if (candidates.Count == 0)
                    {
                        var realIndex = pool.IndexOf(place.CardId);
                        if (realIndex < 0)
                        {
                            // Cannot happen for a legal state. Fail soft: the card keeps its real identity,
                            // which reduces determinization quality but never corrupts the state or crashes.
                            assigned[place.Id] = place.CardId;
                            continue;
                        }
                        candidates.Add(realIndex);
                    }
                    var pick = candidates[rng.NextInt(candidates.Count)];
                    assigned[place.Id] = pool[pick];
                    pool.RemoveAt(pick);
                }

                // The fail-soft path removes nothing from the pool, so the pool can hold more
                // cards than fill has places; the loop bound leaves any surplus unused.
                var fill = unknown.Where(i => !assigned.ContainsKey(i.Id)).ToList();
                rng.Shuffle(pool);
                for (var k = 0; k < fill.Count && k < pool.Count; k++) assigned[fill[k].Id] = pool[k];

                foreach (var kv in assigned) s.Instance(kv.Key).CardId = kv.Value;
            }

            // Two 32-bit draws form one 64-bit seed, so later game randomness follows this seed.
            s.Rng.Reseed(rng.NextUInt() | ((ulong)rng.NextUInt() << 32));
            s.Version++;
            // Card identities changed, so cached continuous effects would be stale.
            s.ContinuousCache = null;
            return s;
        }

        private static Func<CardDefinition, bool> Constraint(GameState s, CardInstance place)
        {
            if (place.Zone == Zone.Ambush && place.Slot != null && s.Layout.IsSoulSlot(place.Slot.Value))
            {
                var max = s.Layout.GetSoulSlot(place.Slot.Value).MaxRank;
                return d => d.Type == CardType.Ambush && d.Rank <= max;
            }
            if (s.Player(place.Owner).LeaderChoice == place.Id) return d => d.IsLeader;
            return null;
        }

        /// <summary>
        /// Ambush cards in soul slots sort by the slot's maximum rank, so the narrowest filters are
        /// filled first; every other constrained place ranks -1.
        /// </summary>
        private static int ConstraintRank(GameState s, CardInstance place)
        {
            if (place.Zone != Zone.Ambush || place.Slot == null || !s.Layout.IsSoulSlot(place.Slot.Value)) return -1;
            return s.Layout.GetSoulSlot(place.Slot.Value).MaxRank;
        }
    }
}
