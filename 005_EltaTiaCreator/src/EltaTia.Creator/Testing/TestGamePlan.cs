using System.Collections.Generic;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;

namespace EltaTia.Creator.Testing
{
    /// <summary>
    /// Everything a test game needs, or the problems that keep it from starting.
    /// </summary>
    public sealed class TestGamePlan
    {
        public CardDatabase Cards { get; set; }

        public KeywordLibrary Keywords { get; set; }

        public DeckList Deck1 { get; set; }

        public DeckList Deck2 { get; set; }

        public ulong Seed { get; set; }

        public bool SeedFound { get; set; }

        public IReadOnlyList<string> Problems { get; set; } = new string[0];
    }
}
