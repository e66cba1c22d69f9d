using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Events;
using EltaTia.Core.Flow;

namespace EltaTia.Core.Effects
{
    /// <summary>A persisted loop cap for one effect on one carrier.</summary>
    public sealed class LoopGuard
    {
        public InstanceId Carrier { get; }
        public string EffectId { get; }
        public int Remaining { get; }

        public LoopGuard(InstanceId carrier, string effectId, int remaining)
        {
            Carrier = carrier;
            EffectId = effectId;
            Remaining = remaining;
        }

        internal void Hash(Fnv1a64 h)
        {
            h.Add(Carrier.Value);
            h.Add(EffectId);
            h.Add(Remaining);
        }
    }

    /// <summary>
    /// Caps triggers that repeat past the loop threshold: a loop count is asked for and then counted down.
    /// </summary>
    internal static class Loops
    {
        public static readonly int MaxCount = 100;

        /// <summary>Counts down an existing loop guard, or counts the trigger's repeats. false ⇒ the trigger does not run now (ChooseLoopCount may be pushed).</summary>
        public static bool Allow(GameContext g, PendingTrigger t)
        {
            var s = g.State;
            int i = s.LoopGuardList.FindIndex(x => x.Carrier == t.Carrier && x.EffectId == t.EffectId);
            if (i >= 0)
            {
                var lg = s.LoopGuardList[i];
                if (lg.Remaining <= 0)
                    return false;
                s.LoopGuardList[i] = new LoopGuard(lg.Carrier, lg.EffectId, lg.Remaining - 1);
                return true;
            }
            string key = t.Carrier.Value + "|" + t.EffectId;
            g.TriggerCounts.TryGetValue(key, out int n);
            g.TriggerCounts[key] = ++n;
            if (n <= s.Rules.LoopThreshold)
                return true;
            s.LoopGuardList.Add(new LoopGuard(t.Carrier, t.EffectId, -1)); // prevents recursion
            Machine.Push(s, new ChooseLoopCount(t));
            return false;
        }

        /// <summary>Applies the chosen N and runs the triggered ability.</summary>
        public static void Apply(GameContext g, PendingTrigger t, int n)
        {
            var s = g.State;
            int i = s.LoopGuardList.FindIndex(x => x.Carrier == t.Carrier && x.EffectId == t.EffectId);
            s.LoopGuardList[i] = new LoopGuard(t.Carrier, t.EffectId, n - 1);
            // instant effects resolve on their own; others queue like triggers
            if (s.Cards.Effect(t.EffectId).Kind == EffectKind.Instant)
                Machine.Push(s, new ResolveInstant(t));
            else
                s.TriggerQueueList.Add(t);
        }

        public static ChoiceOption[] CountOptions()
        {
            var opts = new ChoiceOption[MaxCount];
            for (int n = 1; n <= MaxCount; n++)
                opts[n - 1] = ChoiceOption.ForNumber(n);
            return opts;
        }
    }
}
