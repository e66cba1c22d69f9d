/*
 * Computes a card's current stats by summing its stat layers, and derives clamped HP values from
 * them. EndConditions uses CurrentHp to decide captures.
 */
using EltaTia.Core.Data;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Rules
{
    public static class StatCalculator
    {
        // Effective stats: base + armament addition (only while the bearer
        // sits in a soul slot) + card modifiers + continuous bonuses (on the
        // field) + external stat modifiers.
        public static StatLine Effective(GameState s, InstanceId id)
        {
            var card = s.Instance(id);
            var stats = s.Cards.Get(card.CardId).BaseStats;
            if (card.Zone == Zone.SoulSlot && card.Slot.HasValue)
            {
                var armament = s.Player(card.Controller).SoulSlot(card.Slot.Value).Armament;
                // Only the armament's base stats are added, not its own modifiers.
                if (armament != null)
                    stats += s.Definition(armament.Value).BaseStats;
            }
            foreach (var mod in card.Modifiers) stats += mod.Delta;
            if (CardMover.IsOnField(card.Zone))
                stats += ContinuousEffects.Snapshot(s).Bonus(id);
            if (s.StatModifierSource != null)
                stats += s.StatModifierSource.GetModifier(s, card);
            return stats;
        }

        public static int MaxHp(GameState s, InstanceId id) =>
            System.Math.Max(0, Effective(s, id).Hp);

        public static int CurrentHp(GameState s, InstanceId id) =>
            System.Math.Max(0, MaxHp(s, id) - s.Instance(id).Damage);
    }
}
