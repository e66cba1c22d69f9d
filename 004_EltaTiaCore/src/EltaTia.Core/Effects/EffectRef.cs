/*
 * Names a card relative to an effect. Name serves the named kinds, and Inner lets one reference
 * nest inside another.
 */
namespace EltaTia.Core.Effects {
    public enum RefKind { Source, Target, SoulOn, AttackTarget, DirectSuperior, Self, Caster, Ambusher, Wielder, Attacker, TriggerSubject }

    public sealed class EffectRef {
        public RefKind Kind { get; }
        public string Name { get; }
        public EffectRef Inner { get; }

        public EffectRef(RefKind kind, string name = null, EffectRef inner = null) {
            Kind = kind;
            Name = name;
            Inner = inner;
        }

        public override string ToString() {
            switch (Kind) {
            case RefKind.Target:
                return "t:" + Name;
            case RefKind.SoulOn:
                return "soulOn:" + Name;
            case RefKind.DirectSuperior:
                // References nest here: a DirectSuperior whose Inner is a Target named x prints
                // directSuperior:t:x. A null Inner leaves just directSuperior:.
                return "directSuperior:" + Inner?.ToString();
            default:
                // Every other kind prints its enum name, such as Caster, and ignores Name and
                // Inner.
                return Kind.ToString();
            }
        }
    }
}
