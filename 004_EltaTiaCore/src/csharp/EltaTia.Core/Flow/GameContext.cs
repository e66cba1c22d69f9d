/*
 * Carries the state and extensions through one command and funnels every state change through
 * Emit. Emit applies the event at once, records it, optionally asserts invariants and then
 * collects triggers, so a handler sees the updated state on its next line. Extension triggers
 * resolve inside Emit, so the events they emit re-enter it recursively and count toward the same
 * per-command limit.
 */
using System.Collections.Generic;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Extensions;

namespace EltaTia.Core.Flow
{
    // Working context for one command's flow; owns the event pipeline:
    // apply to state → record → check invariants → collect triggers.
    internal sealed class GameContext
    {
        public GameState State { get; }
        public EngineExtensions Extensions { get; }
        public IReadOnlyList<GameEvent> Events => _events;
        private readonly List<GameEvent> _events = new();

        // Triggers pending during this command.
        public List<PendingTrigger> PendingInstants { get; } = new();
        public List<PendingTrigger> PendingResponses { get; } = new();

        // Per-command trigger counts.
        public Dictionary<string, int> TriggerCounts { get; } = new();

        public GameContext(GameState state, EngineExtensions extensions)
        {
            State = state;
            Extensions = extensions;
        }

        public void Emit(GameEvent evt)
        {
            // Checked before applying, so the event that would pass the limit is never applied or
            // recorded.
            if (_events.Count >= State.Rules.MaxEventsPerCommand)
                throw new InvariantViolationException(new[] {
                    $"Event limit of {State.Rules.MaxEventsPerCommand} per command " +
                    $"exceeded (likely an engine loop)." });
            evt.Apply(State);
            _events.Add(evt);
            if (State.Rules.CheckInvariants)
                Invariants.Assert(State);
            // Triggers are collected right after each event; extension
            // triggers resolve immediately.
            if (State.IsGameOver) return;
            Effects.TriggerMatcher.Collect(this, evt);
            if (Extensions.TriggerSource is null) return;
            var extras = new List<TriggeredEffect>();
            Extensions.TriggerSource.Collect(State, evt, extras);
            foreach (var t in extras)
            {
                // Rechecked for each trigger, since an earlier extension trigger may have ended
                // the game.
                if (State.IsGameOver) return;
                Extensions.EffectResolver.ResolveTrigger(t, new EffectContext(this));
            }
        }
    }
}
