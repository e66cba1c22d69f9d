namespace EltaTia.Core.Effects {
    // A selector names a set of cards: either an explicit reference or a
    // predicate over all cards in the zone.
    public sealed class Selector {
        public EffectRef Ref { get; }
        public Predicate Filter { get; }

        public Selector(EffectRef reference) { Ref = reference; }
        public Selector(Predicate filter) { Filter = filter; }
    }
}
