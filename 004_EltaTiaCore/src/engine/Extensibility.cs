using System.Collections.Generic;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Extensions
{
    /// <summary>A triggered ability awaiting resolution (GDD §6.5).</summary>
    public sealed class TriggeredEffect
    {
        public InstanceId Source { get; }
        public PlayerId Controller { get; }
        public string Key { get; }

        public TriggeredEffect(InstanceId source, PlayerId controller, string key)
        {
            Source = source;
            Controller = controller;
            Key = key;
        }

        public override string ToString() => $"{Key} from {Source} ({Controller})";
    }

    /// <summary>
    /// The handle an effect receives: the state and the emit point, nothing more.
    /// </summary>
    public sealed class EffectContext
    {
        private readonly Flow.GameContext _context;
        internal EffectContext(Flow.GameContext context) => _context = context;
        public GameState State => _context.State;
        public void Emit(Events.GameEvent evt) => _context.Emit(evt);
    }

    /// <summary>A resolver that does nothing; the default when none is configured.</summary>
    public sealed class NullEffectResolver : IEffectResolver
    {
        public static readonly NullEffectResolver Instance = new NullEffectResolver();
        private NullEffectResolver() { }
        public void ResolveStackEntry(StackEntry entry, EffectContext context) { }
        public void ResolveTrigger(TriggeredEffect trigger, EffectContext context) { }
    }

    /// <summary>
    /// Composition point for the swappable hook implementations.
    /// Configure once in the host before running a game.
    /// </summary>
    public sealed class EngineExtensions
    {
        public ITriggerSource TriggerSource { get; set; }
        public IStatModifierSource StatModifierSource { get; set; }
        public IEffectResolver EffectResolver { get; set; } = NullEffectResolver.Instance;
        public List<IActionRestriction> ActionRestrictions { get; } = new List<IActionRestriction>();
        public EffectRegistry Effects { get; set; } = new EffectRegistry();
    }
}
