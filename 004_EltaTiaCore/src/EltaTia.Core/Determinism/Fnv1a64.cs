/*
 * Accumulates a 64-bit FNV-1a hash over values fed through Add, and Value can be read at any
 * point. Every overload reduces to the byte Add, so the result depends on the exact order and
 * width of the calls.
 */
using System;

namespace EltaTia.Core.Determinism
{
    /// <summary>FNV-1a 64-bit. Not cryptographic; replaces HashCode, which is randomized per process on .NET Core.</summary>
    public sealed class Fnv1a64
    {
        private const ulong OffsetBasis = 0xcbf29ce484222325UL;
        private const ulong Prime = 0x00000100000001B3UL;

        public ulong Value { get; private set; } = OffsetBasis;

        public void Add(byte b)
        {
            // unchecked lets the multiply wrap modulo 2^64.
            unchecked { Value = (Value ^ b) * Prime; }
        }

        public void Add(bool b) => Add(b ? (byte)1 : (byte)0);

        public void Add(int v)
        {
            // Bytes go in little-endian order, low byte first.
            Add((byte)(v));
            Add((byte)(v >> 8));
            Add((byte)(v >> 16));
            Add((byte)(v >> 24));
        }

        public void Add(long v)
        {
            Add((int)v);
            Add((int)(v >> 32));
        }

        public void Add(ulong v) => Add(unchecked((long)v));

        /// <summary>Length-prefixed UTF-16 code units, so "ab"+"c" and "a"+"bc" cannot collide.</summary>
        public void Add(string s)
        {
            if (s == null)
            {
                // A null string is hashed as length -1, which keeps it distinct from "", whose
                // length is 0.
                Add(-1);
                return;
            }
            Add(s.Length);
            foreach (var c in s)
            {
                Add((byte)(c & 0xFF));
                Add((byte)(c >> 8));
            }
        }
    }
}
