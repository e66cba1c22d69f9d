using EltaTia.Core;
using EltaTia.Core.Data;

namespace EltaTia.Creator.Testing
{
    /// <summary>
    /// What the user picked for a test game.
    /// </summary>
    public sealed class TestGameOptions
    {
        public CardId TestedCard { get; set; }

        public DeckList Deck1 { get; set; }

        public DeckList Deck2 { get; set; }

        /// <summary>
        /// When set, deck 2 carries the tested card as well.
        /// </summary>
        public bool BothPlayers { get; set; }
    }
}
