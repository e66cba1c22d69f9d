using EltaTia.Core.Data;

namespace EltaTia.Client.Unity.Game
{
    /// <summary>
    /// A test game from the workshop: the workshop's cards and the two decks to play them in,
    /// the seed that deals the same game again, the seats' names, and a notice shown at the start
    /// (null for none).
    /// </summary>
    public sealed class TestGameSetup
    {
        public CardDatabase Cards;
        public DeckList Deck1;
        public DeckList Deck2;
        public ulong Seed;
        public string[] Names;
        public string StartNotice;
    }
}
