/*
 * Describes a player's board as a tree of soul slots, each with an optional parent and possibly
 * flagged as the leader slot, plus a flat list of realm slots. BoardLayout indexes the given
 * definitions once in its constructor: by ID, by child list, and by the ancestor chain of every
 * soul slot, and then fixes a content hash over them. Lookups afterwards only read these indexes.
 * GetSoulSlot and GetRealmSlot throw KeyNotFoundException for IDs that are not in the layout.
 */
using System;
using System.Collections.Generic;
using EltaTia.Core.Determinism;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// Pure geometry of a player's side: which slots exist, what each holds, and how soul roads
    /// fork. It owns no card data and no mutable state; the live contents of the same slot IDs are
    /// <see cref="SoulSlotState"/> and <see cref="RealmSlotState"/> inside the engine state. The
    /// layout can therefore be shared by every game while two games carry different contents.
    /// </summary>
    public sealed class SoulSlotDefinition
    {
        public SlotId Id { get; }
        public int MaxRank { get; }
        /// <summary>
        /// Null marks a root. A non-null parent must be the ID of another soul slot in the same
        /// layout, or the constructor throws while linking children.
        /// </summary>
        public SlotId? Parent { get; }
        public bool IsLeaderSlot { get; }

        public SoulSlotDefinition(SlotId id, int maxRank, SlotId? parent, bool isLeaderSlot)
        {
            Id = id;
            MaxRank = maxRank;
            Parent = parent;
            IsLeaderSlot = isLeaderSlot;
        }
    }

    public sealed class RealmSlotDefinition
    {
        public SlotId Id { get; }
        public int MaxRank { get; }

        public RealmSlotDefinition(SlotId id, int maxRank)
        {
            Id = id;
            MaxRank = maxRank;
        }
    }

    public sealed class BoardLayout
    {
        public string Name { get; }
        public IReadOnlyList<SoulSlotDefinition> SoulSlots { get; }
        public IReadOnlyList<RealmSlotDefinition> RealmSlots { get; }
        public SlotId LeaderSlot { get; }
        /// <summary>
        /// Fixed at construction from the slot definitions in list order, so listing the same slots
        /// in a different order gives a different value.
        /// </summary>
        public ulong ContentHash { get; }

        private readonly Dictionary<SlotId, SoulSlotDefinition> _soul = new Dictionary<SlotId, SoulSlotDefinition>();
        private readonly Dictionary<SlotId, RealmSlotDefinition> _realm = new Dictionary<SlotId, RealmSlotDefinition>();
        private readonly Dictionary<SlotId, List<SlotId>> _children = new Dictionary<SlotId, List<SlotId>>();
        private readonly Dictionary<SlotId, List<SlotId>> _paths = new Dictionary<SlotId, List<SlotId>>();

        internal BoardLayout(string name, IReadOnlyList<SoulSlotDefinition> soulSlots,
            IReadOnlyList<RealmSlotDefinition> realmSlots)
        {
            Name = name;
            SoulSlots = soulSlots;
            RealmSlots = realmSlots;
            // Every slot is registered before any parent is linked, so a child may appear in the
            // list before its parent. A duplicate ID makes Dictionary.Add throw ArgumentException.
            // If several slots are flagged as leader, the last one wins; with none, LeaderSlot
            // keeps its default value.
            foreach (SoulSlotDefinition slot in soulSlots)
            {
                _soul.Add(slot.Id, slot);
                _children.Add(slot.Id, new List<SlotId>());
                if (slot.IsLeaderSlot)
                {
                    LeaderSlot = slot.Id;
                }
            }
            foreach (SoulSlotDefinition slot in soulSlots)
            {
                if (slot.Parent.HasValue)
                {
                    // Children lists keep the order of soulSlots. A parent ID that is not a soul
                    // slot throws KeyNotFoundException.
                    _children[slot.Parent.Value].Add(slot.Id);
                }
            }
            foreach (SoulSlotDefinition slot in soulSlots)
            {
                var path = new List<SlotId>();
                SlotId? at = slot.Parent;
                // Climbs parent links until it reaches a root, so the parents must not form a
                // cycle. Example: leader L, A under L and B under A give B the path [A, L], A the
                // path [L] and L an empty path.
                while (at.HasValue)
                {
                    path.Add(at.Value);
                    at = _soul[at.Value].Parent;
                }
                _paths.Add(slot.Id, path);
            }
            foreach (RealmSlotDefinition slot in realmSlots)
            {
                _realm.Add(slot.Id, slot);
            }
            // Runs last because it reads Name, SoulSlots and RealmSlots, which are all set above.
            ContentHash = ComputeHash();
        }

        public bool IsSoulSlot(SlotId id) => _soul.ContainsKey(id);

        public bool IsRealmSlot(SlotId id) => _realm.ContainsKey(id);

        public SoulSlotDefinition GetSoulSlot(SlotId id) =>
            _soul.TryGetValue(id, out SoulSlotDefinition? slot)
                ? slot
                : throw new KeyNotFoundException($"Unknown soul slot '{id}'.");

        public RealmSlotDefinition GetRealmSlot(SlotId id) =>
            _realm.TryGetValue(id, out RealmSlotDefinition? slot)
                ? slot
                : throw new KeyNotFoundException($"Unknown realm slot '{id}'.");

        /// <summary>
        /// Uses the dictionary indexer, so an ID outside the soul slots throws KeyNotFoundException
        /// rather than returning an empty list.
        /// </summary>
        public IReadOnlyList<SlotId> Children(SlotId id) => _children[id];

        /// <summary>Ancestors from parent to leader; empty at the leader slot.</summary>
        public IReadOnlyList<SlotId> PathToLeader(SlotId id) => _paths[id];

        private ulong ComputeHash()
        {
            var h = new Fnv1a64();
            h.Add(Name);
            // A count goes in before each list, which fixes the point in the hashed sequence where
            // soul entries end and realm entries begin.
            h.Add(SoulSlots.Count);
            foreach (SoulSlotDefinition slot in SoulSlots)
            {
                h.Add(slot.Id.Value);
                h.Add(slot.MaxRank);
                h.Add(slot.Parent.HasValue ? slot.Parent.Value.Value : null);
                h.Add(slot.IsLeaderSlot);
            }
            h.Add(RealmSlots.Count);
            foreach (RealmSlotDefinition slot in RealmSlots)
            {
                h.Add(slot.Id.Value);
                h.Add(slot.MaxRank);
            }
            return h.Value;
        }
    }
}
