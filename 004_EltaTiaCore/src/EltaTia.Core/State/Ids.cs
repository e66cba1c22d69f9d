/*
 * Value identities for seats, card instances, slots and card definitions, compared by value so
 * that events and state can key on them. PlayerId holds a seat index of 0 or 1, and Opponent flips
 * it.
 */
using System;
using System.Collections.Generic;

namespace EltaTia.Core
{
    /// <summary>One of the two seats. The default value is P1.</summary>
    public readonly struct PlayerId : IEquatable<PlayerId>
    {
        private readonly int _index;
        private PlayerId(int index) { _index = index; }

        public static readonly PlayerId P1 = new PlayerId(0);
        public static readonly PlayerId P2 = new PlayerId(1);
        public static readonly IReadOnlyList<PlayerId> Both = new[] { P1, P2 };

        public int Index => _index;
        /// <summary>
        /// 1 - index maps 0 to 1 and 1 to 0, so P1.Opponent is P2; PriorityPassed and ResponseAdded
        /// hand priority over this way.
        /// </summary>
        public PlayerId Opponent => new PlayerId(1 - _index);

        public static PlayerId FromIndex(int index)
        {
            // The constructor is private, so a PlayerId comes only from P1, P2, Opponent, this
            // check or the default value, and its index stays 0 or 1.
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index), index, "A player index is 0 or 1.");
            return new PlayerId(index);
        }

        public bool Equals(PlayerId other) => _index == other._index;
        public override bool Equals(object obj) => obj is PlayerId p && Equals(p);
        public override int GetHashCode() => _index;
        public static bool operator ==(PlayerId a, PlayerId b) => a._index == b._index;
        public static bool operator !=(PlayerId a, PlayerId b) => a._index != b._index;
        public override string ToString() => _index == 0 ? "P1" : "P2";
    }

    /// <summary>A card instance in one game.</summary>
    public readonly record struct InstanceId(int Value)
    {
        public override string ToString() => "#" + Value;
    }

    /// <summary>A board slot, by the layout's id.</summary>
    public readonly record struct SlotId(string Value)
    {
        public override string ToString() => Value;
    }

    /// <summary>A card definition's id.</summary>
    public readonly record struct CardId(string Value)
    {
        public override string ToString() => Value;
    }

    public static class HexExtensions
    {
        public static string ToHex(this ulong value) => Determinism.HexFormat.ToHex(value);
    }
}
