using UnityEngine;

namespace EltaTia.Client.Unity.Content
{
    /// <summary>
    /// The game's data as a built game carries it (Resources/EltaTia/GameContent): the card sets,
    /// keywords, decks and board layout of the core data, and the client's own board positions and
    /// German text table.
    /// </summary>
    public sealed class GameContent : ScriptableObject
    {
        public TextAsset positions;
        public TextAsset german;
        public TextAsset keywords;
        public TextAsset[] cardFiles;
        public TextAsset[] decks;
        public TextAsset board;
    }
}
