/*
 * Maps action paths back to their action lists and ActionSpecs, and checks whether an effect's
 * cost can be paid. A path starts with a root ("cost" selects the cost list, anything else selects
 * the resolve list). Each nested IfAction then adds an index and a then/else pair, and the path
 * ends with the action's index. CanPay only reads state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Events;
using EltaTia.Core.Flow;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects
{
    internal static class ActionPaths
    {
        public static IReadOnlyList<ActionSpec> List(EffectDefinition effect, string path)
        {
            string[] parts = path.Split('/');
            IReadOnlyList<ActionSpec> list = parts[0] == "cost" ? effect.Cost : effect.Resolve;
            // Pairs are consumed two parts at a time. For "resolve/2/then", parts are [resolve, 2,
            // then], and the single pass gives Resolve[2].Then.
            for (int i = 1; i + 1 < parts.Length; i += 2)
            {
                // The indexed entry must be an IfAction, or the cast throws.
                var group = (IfAction)list[int.Parse(parts[i])];
                list = parts[i + 1] == "then" ? group.Then : group.Else;
            }
            return list;
        }

        public static ActionSpec Action(EffectDefinition effect, string actionPath)
        {
            // "resolve/2/then/0" is split at the last slash into the list path "resolve/2/then"
            // and index 0.
            int cut = actionPath.LastIndexOf('/');
            return List(effect, actionPath.Substring(0, cut))[int.Parse(actionPath.Substring(cut + 1))];
        }
    }

    internal static class Costs
    {
        public static bool CanPay(GameState s, EffectDefinition effect, ResolutionContext rc)
        {
            EvalContext ev = rc.ToEval(s);
            // Cards counted toward one discard cost are reserved, so two discards of 2 cards each
            // need 4 distinct matching cards in hand.
            var reserved = new HashSet<InstanceId>();
            foreach (ActionSpec action in effect.Cost)
            {
                if (action is DiscardAction d)
                {
                    PlayerId p = ActionRunner.Player(rc, d.Player);
                    int count = Math.Max(0, Evaluator.Eval(ev, d.Count));
                    var available = s.Player(p).Hand
                        .Where(c => !reserved.Contains(c) && (d.Filter == null || Evaluator.Test(ev, d.Filter, c)))
                        .ToList();
                    if (available.Count < count) return false;
                    foreach (InstanceId c in available.Take(count)) reserved.Add(c);
                    continue;
                }

                // For HP payment, only the payer's existence and activity on the field are
                // checked, not the amount. Cost actions of other types never block payment.
                if (action is PayHpAction h)
                {
                    InstanceId? w = Evaluator.Resolve(ev, h.Who);
                    if (!w.HasValue || !Hierarchy.IsActiveOnField(s.Instance(w.Value))) return false;
                    continue;
                }
            }
            return true;
        }
    }
}
