using System.Collections.Generic;

namespace EltaTia.Core.Diagnostics;

/// <summary>Consistency checks on a game state, run after every event when RulesConfig.CheckInvariants is on.</summary>
public static class Invariants
{
    /// <exception cref="InvariantViolationException">The state breaks at least one invariant.</exception>
    public static void Assert(GameState s)
    {
        var problems = new List<string>();
        var places = new int[s.Instances.Count];
        foreach (PlayerId p in PlayerId.Both)
        {
            PlayerState ps = s.Player(p);
            foreach (InstanceId id in ps.Deck) Held(s, problems, places, id, p, Zone.Deck, null);
            foreach (InstanceId id in ps.Hand) Held(s, problems, places, id, p, Zone.Hand, null);
            foreach (InstanceId id in ps.Elysium) Held(s, problems, places, id, p, Zone.Elysium, null);
            foreach (InstanceId id in ps.Exile) Held(s, problems, places, id, p, Zone.Exile, null);
            if (ps.EventSlot is { } ev) Held(s, problems, places, ev, p, Zone.EventSlot, null);
            foreach (var def in s.Layout.SoulSlots)
            {
                SoulSlotState slot = ps.SoulSlot(def.Id);
                if (slot.Soul is { } soul) Held(s, problems, places, soul, p, Zone.SoulSlot, def.Id);
                if (slot.Armament is { } arm) Held(s, problems, places, arm, p, Zone.Armament, def.Id);
                foreach (InstanceId id in slot.Ambushes) Held(s, problems, places, id, p, Zone.Ambush, def.Id);
            }
            foreach (var def in s.Layout.RealmSlots)
                if (ps.RealmSlot(def.Id).Realm is { } realm) Held(s, problems, places, realm, p, Zone.RealmSlot, def.Id);
            if (ps.Leader is { } leader && s.Instance(leader).Owner != p)
                problems.Add($"{p}'s leader {s.Instance(leader)} belongs to {s.Instance(leader).Owner}.");
        }

        foreach (CardInstance c in s.Instances)
        {
            if (places[c.Id.Value] != 1)
                problems.Add($"{c} is held in {places[c.Id.Value]} places.");
            // Damage sits only on cards in a soul or realm slot; leaving the field clears it.
            if (c.Damage < 0 || (c.Damage > 0 && c.Zone != Zone.SoulSlot && c.Zone != Zone.RealmSlot))
                problems.Add($"{c} has damage {c.Damage}.");
        }

        // A window opened by putting something on the Cascade closes before that entry resolves.
        if (!s.IsGameOver && s.Window != null && s.Window.Kind != WindowKind.Cascade
            && s.Window.Kind != WindowKind.AttackDeclared && s.Stack.Count == 0)
            problems.Add($"{s.Window.Kind} window is open on an empty Cascade.");

        if (problems.Count > 0) throw new InvariantViolationException(problems);
    }

    // The card's own fields must name the place that holds it: piles are the owner's, slots the controller's.
    private static void Held(GameState s, List<string> problems, int[] places, InstanceId id, PlayerId holder,
        Zone zone, SlotId? slot)
    {
        places[id.Value]++;
        CardInstance c = s.Instance(id);
        bool pile = zone == Zone.Deck || zone == Zone.Hand || zone == Zone.Elysium || zone == Zone.Exile;
        if (c.Zone != zone || c.Slot != slot || (pile ? c.Owner : c.Controller) != holder)
            problems.Add($"{c} (owner {c.Owner}, controller {c.Controller}) is held in {holder}'s {zone}{(slot.HasValue ? "/" + slot.Value : "")}.");
    }
}
