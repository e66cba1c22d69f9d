using System.Collections.Generic;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Events;

namespace EltaTia.Core.Extensions
{
    /// <summary>Adds triggered effects for an event, beside the card data's own triggers.</summary>
    public interface ITriggerSource
    {
        void Collect(GameState state, GameEvent evt, List<TriggeredEffect> into);
    }

    /// <summary>Adds a stat modifier to a card instance.</summary>
    public interface IStatModifierSource
    {
        StatLine GetModifier(GameState state, CardInstance card);
    }

    /// <summary>Resolves stack entries and triggers that the card data does not describe.</summary>
    public interface IEffectResolver
    {
        void ResolveStackEntry(StackEntry entry, EffectContext context);
        void ResolveTrigger(TriggeredEffect trigger, EffectContext context);
    }

    /// <summary>Forbids a command; returns the rejection, or null to allow it.</summary>
    public interface IActionRestriction
    {
        RejectionCode? Check(GameState state, PlayerId player, Command command);
    }
}
