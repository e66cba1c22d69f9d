/*
 * Immutable record of one effect's use on one card: a timestamp, a turn, and turn and game
 * counters, folded into the deterministic state hash.
 */
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;

namespace EltaTia.Core.Effects
{
    /// <summary>Per-card record of how often an effect has been used.</summary>
    public sealed class Usage
    {
        public InstanceId Card { get; }
        public string EffectId { get; }
        public long Timestamp { get; }
        public int Turn { get; }
        public int TurnCount { get; }
        public int GameCount { get; }

        public Usage(InstanceId card, string effectId, long timestamp, int turn, int turnCount, int gameCount)
        {
            Card = card;
            EffectId = effectId;
            Timestamp = timestamp;
            Turn = turn;
            TurnCount = turnCount;
            GameCount = gameCount;
        }

        /// <summary>
        /// Fields are added in a fixed order, so changing the order or the set of fields changes
        /// every hash value produced.
        /// </summary>
        internal void Hash(Fnv1a64 h)
        {
            h.Add(Card.Value); h.Add(EffectId); h.Add(Timestamp); h.Add(Turn);
            h.Add(TurnCount); h.Add(GameCount);
        }
    }
}
