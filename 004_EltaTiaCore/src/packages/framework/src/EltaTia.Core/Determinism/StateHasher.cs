/*
 * Folds the game state into one 64-bit value with the Fnv1a64 hasher, walking the sections in a
 * fixed sequence. Scalar fields are written directly, a presence flag precedes each optional
 * block, and a count precedes each list, so one field's values cannot slide into another's
 * position. Nested records such as stack contexts, loop guards, usages, work items and pending
 * triggers add their own fields through their Hash methods. Per-player soul and realm slots are
 * read in the layout's slot order, so the result depends on the BoardLayout as well as on the
 * state.
 */
using EltaTia.Core.Data;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// Canonical state hash over every authoritative field: the public turn fields, the RNG, the
    /// priority window, the effect stack, the battle, the loop ledger, the trigger scheduler's
    /// work queue and pending sets, continuous-effect grants, every card instance with its
    /// modifiers, and each player's zones and slots.
    /// </summary>
    public static class StateHasher
    {
        public static ulong Compute(GameState s)
        {
            var h = new Fnv1a64();

            // --- turn and match ---
            h.Add((int)s.Step);
            h.Add(s.TurnNumber);
            h.Add(s.TurnPlayer.Index);
            h.Add(s.PlayerA.Index);
            h.Add(s.OrderDetermined);
            h.Add(s.SetupRecruitIndex);
            // Winner, end reason and last action player are optional, so each goes through
            // AddNullable: a null adds only false, and a value adds true followed by the number.
            AddNullable(h, s.Winner?.Index);
            AddNullable(h, s.EndReason == null ? null : (int)s.EndReason.Value);
            AddNullable(h, s.LastActionPlayer?.Index);
            h.Add(s.LastActionKind);

            // Both RNG words are hashed, so states that agree everywhere else but would draw
            // different random numbers next still hash apart.
            h.Add(s.Rng.State);
            h.Add(s.Rng.Increment);

            // --- priority window ---
            h.Add(s.Window != null);
            // Window fields are added only after a true presence flag, so a state with no window
            // contributes just the false flag here.
            if (s.Window != null)
            {
                h.Add((int)s.Window.Kind);
                h.Add(s.Window.Priority.Index);
                h.Add(s.Window.ConsecutivePasses);
                h.Add(s.Window.ResponsesAdded);
            }

            // --- effect stack ---
            h.Add(s.Stack.Count);
            // Entries are hashed in the stack's iteration order, so the same entries in a
            // different order give a different value. A context, when present, adds its own fields
            // after a true flag.
            foreach (StackEntry entry in s.Stack)
            {
                h.Add(entry.Card.Value);
                h.Add((int)entry.Kind);
                h.Add(entry.Controller.Index);
                h.Add(entry.Slot.Value);
                AddNullable(h, entry.AssociatedSoul?.Value);
                h.Add(entry.Negated);
                h.Add(entry.Context != null);
                entry.Context?.Hash(h);
            }

            // --- battle ---
            h.Add(s.Battle != null);
            if (s.Battle != null)
            {
                h.Add(s.Battle.Attacker.Value);
                h.Add(s.Battle.AttackerSlot.Value);
                h.Add((int)s.Battle.TargetKind);
                h.Add(s.Battle.TargetSlot.Value);
                h.Add(s.Battle.Target.Value);
                h.Add(s.Battle.AttackerPlayer.Index);
                h.Add(s.Battle.TargetPlayer.Index);
                h.Add((int)s.Battle.Stage);
                h.Add(s.Battle.CountsAsAttack);
                h.Add(s.Battle.ViaEffect);
            }

            // --- loop ledger ---
            h.Add(s.LoopGuards.Count);
            // Loop guards, usages, work items and pending triggers each hash themselves. The count
            // before each list keeps adjacent lists from running together.
            foreach (LoopGuard guard in s.LoopGuards)
            {
                guard.Hash(h);
            }
            h.Add(s.Usages.Count);
            foreach (Usage usage in s.Usages)
            {
                usage.Hash(h);
            }

            // --- trigger scheduler pipeline ---
            h.Add(s.Work.Count);
            foreach (WorkItem item in s.Work)
            {
                item.Hash(h);
            }
            h.Add(s.TriggerQueue.Count);
            foreach (PendingTrigger pending in s.TriggerQueue)
            {
                pending.Hash(h);
            }
            h.Add(s.OfferedTriggers.Count);
            foreach (PendingTrigger pending in s.OfferedTriggers)
            {
                pending.Hash(h);
            }
            // NextTimestamp is included so that states with identical contents but different
            // timestamp counters still differ.
            h.Add(s.NextTimestamp);

            // --- continuous grants ---
            h.Add(s.Grants.Count);
            foreach (Grant grant in s.Grants)
            {
                h.Add(grant.Id);
                AddNullable(h, grant.Target?.Value);
                h.Add(grant.TargetTimestamp);
                h.Add(grant.SpotPlayer.Index);
                h.Add(grant.Spot?.Value);
                h.Add(grant.Stats.Atk);
                h.Add(grant.Stats.Def);
                h.Add(grant.Stats.Hp);
                h.Add(grant.Keyword);
                h.Add(grant.EffectIds.Count);
                foreach (string id in grant.EffectIds)
                {
                    h.Add(id);
                }
                h.Add(grant.CannotAttack);
                h.Add(grant.CannotRecruitUnderlings);
                h.Add((int)grant.Duration);
                h.Add(grant.Controller.Index);
                AddNullable(h, grant.Source?.Value);
                h.Add(grant.SourceTimestamp);
                h.Add(grant.ExpiresAfterTurn);
            }

            // --- card instances ---
            h.Add(s.Instances.Count);
            // Each card's modifiers follow its own fields, prefixed by their count, so a modifier
            // cannot be read as the next card's fields.
            foreach (CardInstance card in s.Instances)
            {
                h.Add(card.Id.Value);
                h.Add(card.CardId.Value);
                h.Add(card.Owner.Index);
                h.Add(card.Controller.Index);
                h.Add((int)card.Zone);
                h.Add(card.Slot?.Value);
                h.Add(card.FaceUp);
                h.Add(card.Damage);
                // The recruit turn is nullable: it hashes through AddNullable rather than a
                // sentinel so a persisted state distinguishes null from 0.
                AddNullable(h, card.RecruitedOnTurn);
                h.Add(card.AttacksDeclaredThisCombat);
                AddNullable(h, card.LaidBy?.Value);
                h.Add(card.Timestamp);
                h.Add(card.Modifiers.Count);
                foreach (StatModifier modifier in card.Modifiers)
                {
                    h.Add(modifier.Delta.Atk);
                    h.Add(modifier.Delta.Def);
                    h.Add(modifier.Delta.Hp);
                    h.Add(modifier.Source);
                }
            }

            // --- zones and per-player state ---
            foreach (PlayerId player in PlayerId.Both)
            {
                // Runs once per player in PlayerId.Both order. Zone lists are hashed in their
                // stored order, so reordering a deck changes the value.
                PlayerState state = s.Player(player);
                AddList(h, state.Deck);
                AddList(h, state.Hand);
                AddList(h, state.Elysium);
                AddList(h, state.Exile);
                AddNullable(h, state.EventSlot?.Value);
                AddNullable(h, state.Leader?.Value);
                h.Add(state.RecruitedThisTurn);
                AddNullable(h, state.DeckedOutTurns);
                AddNullable(h, state.LeaderChoice?.Value);
                h.Add(state.MulliganSubmitted);
                AddList(h, state.MulliganChoice);
                h.Add(state.PendingExpansionRanks.Count);
                foreach (int rank in state.PendingExpansionRanks)
                {
                    h.Add(rank);
                }
                h.Add(state.EscalationDone);
                h.Add(state.OwnTurnsTaken);
                // Slots are visited in the layout's list order and looked up by ID, so every
                // layout slot contributes even when empty: false flags from AddNullable and a zero
                // count from AddList.
                foreach (SoulSlotDefinition slot in s.Layout.SoulSlots)
                {
                    SoulSlotState stack = state.SoulSlot(slot.Id);
                    AddNullable(h, stack.Soul?.Value);
                    AddNullable(h, stack.Armament?.Value);
                    AddList(h, stack.Ambushes);
                    h.Add(stack.Proactive);
                }
                foreach (RealmSlotDefinition slot in s.Layout.RealmSlots)
                {
                    AddNullable(h, state.RealmSlot(slot.Id).Realm?.Value);
                }
            }
            return h.Value;
        }

        /// <summary>
        /// Writes a presence flag before the value so null and 0 hash differently: null adds false,
        /// while 0 adds true and then 0.
        /// </summary>
        private static void AddNullable(Fnv1a64 h, int? value)
        {
            h.Add(value.HasValue);
            if (value.HasValue)
            {
                h.Add(value.Value);
            }
        }

        /// <summary>
        /// Adds a count prefix, then each instance ID's number in list order. An empty list adds
        /// only 0.
        /// </summary>
        private static void AddList(Fnv1a64 h, System.Collections.Generic.IReadOnlyList<InstanceId> list)
        {
            h.Add(list.Count);
            foreach (InstanceId id in list)
            {
                h.Add(id.Value);
            }
        }
    }
}
