using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using System.Collections.Generic;

namespace EltaTia.Core.Effects
{
    public sealed class EvalContext
    {
        public GameState State { get; }
        public PlayerId Controller { get; }
        /// <summary>The permanent whose ability text this is (this-card/self).</summary>
        public InstanceId? Self { get; }
        /// <summary>The soul casting the spell (the-caster).</summary>
        public InstanceId? Caster { get; }
        /// <summary>The ambushing noncreature (bind trigger, this-card).</summary>
        public InstanceId? Ambusher { get; }
        /// <summary>The noncreature's wielder (this-weapon).</summary>
        public InstanceId? Wielder { get; }
        /// <summary>The attacking creature (attack triggers, dominions).</summary>
        public InstanceId? Attacker { get; }
        /// <summary>What it attacks.</summary>
        public InstanceId? AttackTarget { get; }
        /// <summary>The subject of the triggering event, if any.</summary>
        public InstanceId? TriggerSubject { get; }
        public IReadOnlyDictionary<string, TargetRef> Targets { get; }

        public EvalContext(GameState state, PlayerId controller, InstanceId? self,
                           InstanceId? caster = null, InstanceId? ambusher = null, InstanceId? wielder = null,
                           InstanceId? attacker = null, InstanceId? attackTarget = null, InstanceId? triggerSubject = null,
                           IReadOnlyDictionary<string, TargetRef>? targets = null)
        {
            State = state; Controller = controller; Self = self; Caster = caster; Ambusher = ambusher;
            Wielder = wielder; Attacker = attacker; AttackTarget = attackTarget; TriggerSubject = triggerSubject;
            Targets = targets ?? NoTargets;
        }

        public EvalContext WithSelf(InstanceId? self, PlayerId controller) =>
            new EvalContext(State, controller, self, Caster, Ambusher, Wielder, Attacker, AttackTarget, TriggerSubject, Targets);

        private static readonly IReadOnlyDictionary<string, TargetRef> NoTargets = new Dictionary<string, TargetRef>();
    }
}
