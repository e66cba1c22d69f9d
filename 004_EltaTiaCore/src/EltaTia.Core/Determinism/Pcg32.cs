using System;
using System.Collections.Generic;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// O'Neill PCG32 (XSH-RR, the pcg-random.org reference algorithm), 64-bit state, 32-bit output.
    /// </summary>
    public sealed class Pcg32
    {
        private const ulong Multiplier = 6364136223846793005UL;
        private const ulong DefaultSequence = 0xDA3E39CB94B95BDBUL;

        public ulong State { get; private set; }
        /// <summary>Always odd; part of the serialized draw state.</summary>
        public ulong Increment { get; private set; }

        /// <summary>pcg32_srandom: one advance, add the seed, advance again.</summary>
        public Pcg32(ulong seed, ulong sequence = DefaultSequence)
        {
            State = 0UL;
            Increment = (sequence << 1) | 1UL;
            NextUInt();
            State += seed;
            NextUInt();
        }

        // Private; saved draw states are restored through FromRaw or Clone.
        private Pcg32(ulong state, ulong increment, bool raw)
        {
            State = state;
            Increment = increment;
        }

        public static Pcg32 FromRaw(ulong state, ulong increment) => new Pcg32(state, increment, raw: true);
        public Pcg32 Clone() => new Pcg32(State, Increment, raw: true);

        /// <summary>Reinitialize from a seed in place.</summary>
        internal void Reseed(ulong seed, ulong sequence = DefaultSequence)
        {
            var fresh = new Pcg32(seed, sequence);
            State = fresh.State;
            Increment = fresh.Increment;
        }

        public uint NextUInt()
        {
            var old = State;
            State = old * Multiplier + Increment;
            // XSH-RR: xorshift high 18 bits down, take top 32, rotate right by the top 5 bits.
            var xorshifted = (uint)(((old >> 18) ^ old) >> 27);
            var rot = (int)(old >> 59);
            return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
        }

        /// <summary>Unbiased [0, bound) via rejection sampling (no modulo bias).</summary>
        public int NextInt(int bound)
        {
            if (bound <= 0) throw new ArgumentOutOfRangeException("bound");
            var ubound = (uint)bound;
            var threshold = (uint)(-(int)ubound) % ubound;
            uint r;
            do { r = NextUInt(); } while (r < threshold);
            return (int)(r % ubound);
        }

        /// <summary>Fisher-Yates in place. Deterministic given the current state.</summary>
        public void Shuffle<T>(IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = NextInt(i + 1);
                var t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }
    }
}
